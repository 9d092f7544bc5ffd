/*
 * Hosts an editor that builds a grouped AND/OR filter expression over a captured selection
 * snapshot, previews how many captured elements match, and hands work back to its owner through
 * `RequestRaised` events. The expression is one tree of `FilterGroup`/`FilterCondition` nodes:
 * `root` (AND) always holds `categoryScope` (OR) first, which holds one AND branch per checked
 * category, and any global conditions or groups follow it. Every edit mutates that tree in place,
 * calls `RebuildTree` to redraw the `TreeView`, and calls `UpdateCounts` to re-evaluate it with
 * `FilterEngine`. Selecting a tree node drives `RefreshEditor`, which refills the parameter,
 * operator and value controls through a chain of change handlers. Number parsing, refresh and
 * apply are requests; the owner answers by calling `ReplaceSnapshot`, `MarkStale`,
 * `CompleteRequest`, `CompleteParsedCondition` or `CompleteApply`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.Revit;
using ZalnetraCheckedListBox = Rocks.ArrayFamilyByPath.ZalnetraCheckedListBox;
using ZalnetraUi = Rocks.ArrayFamilyByPath.ZalnetraUi;

namespace ZENTANOR.FilterSelectionPlus.UI
{
    /// <summary>
    /// The owner subscribes to `RequestRaised`, and must report back through the public
    /// `Complete*`, `MarkStale` or `ReplaceSnapshot` methods, because `busy` otherwise stays set
    /// and `Raise` drops every later request.
    /// </summary>
    internal sealed class FilterSelectionPlusForm : Form
    {
        /// <summary>
        /// Items are `CategoryDescriptor` objects from the snapshot; their checked state decides
        /// which entries `categoryBranches` holds.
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
        /// Top of the expression that is evaluated and sent on Apply. Its first child is always
        /// `categoryScope`, and anything added after it acts as a global condition ANDed with the
        /// category branches.
        /// </summary>
        private readonly FilterGroup root = new FilterGroup { Logic = FilterLogic.And };
        /// <summary>
        /// OR container for the per-category branches. An element therefore has to satisfy at least
        /// one checked category's branch. The editor never lets its logic be changed or plain
        /// groups be added to it.
        /// </summary>
        private readonly FilterGroup categoryScope = new FilterGroup { Logic = FilterLogic.Or };
        /// <summary>
        /// Maps a category id to the AND branch for that category inside `categoryScope`. It holds
        /// exactly the checked categories after each `SyncCategoryBranches`. `GetCategoryScope`
        /// uses it to narrow the parameter catalog and captured values to one category.
        /// </summary>
        private readonly Dictionary<long, FilterGroup> categoryBranches = new Dictionary<long, FilterGroup>();
        /// <summary>
        /// Set by `MarkStale` and cleared by `ReplaceSnapshot`. While set, `UpdateCounts` keeps
        /// Apply disabled, so an expression cannot be applied to a snapshot the owner has reported
        /// out of date.
        /// </summary>
        private bool stale;
        /// <summary>
        /// True between `BeginRequest` and the matching completion call. It disables editing
        /// buttons, and `Raise` ignores new requests while it is set.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Suppresses the `ItemCheck` handler while code checks or unchecks items in bulk. Without
        /// it, every item would queue its own `SyncCategoryBranches` call.
        /// </summary>
        private bool rebuildingCategories;
        /// <summary>
        /// Group and condition remembered when a number condition is sent out for parsing.
        /// `CompleteParsedCondition` later uses them to add or replace in the right place, even if
        /// the tree selection has changed meanwhile.
        /// </summary>
        private FilterGroup pendingConditionGroup;
        /// <summary>
        /// Unlocked parameter condition currently selected in the tree. When set, the editor loads
        /// its values, Add becomes "Save Changes", and committing replaces this node instead of
        /// appending a new one.
        /// </summary>
        private FilterCondition editingCondition;
        private FilterCondition pendingConditionTarget;
        /// <summary>
        /// Set while code writes to radio buttons and editor fields. The radios' `CheckedChanged`
        /// handlers then skip `RefreshParameterCatalog`, and the catalog keeps the editing
        /// condition's key rather than the combo's current item.
        /// </summary>
        private bool loadingEditor;
        /// <summary>
        /// Re-entrancy guard. Resizing the edit-action columns triggers the panel's `Layout` event,
        /// which would call `UpdateEditActions` again.
        /// </summary>
        private bool aligningEditActions;
        private TableLayoutPanel editActions;
        private TableLayoutPanel masterGrid;

        /// <summary>
        /// Raised for Refresh, Apply and ParseNumber requests, with this form as sender.
        /// </summary>
        public event EventHandler<FilterSelectionRequest> RequestRaised;
        public SelectionSnapshot Snapshot { get; private set; }

        /// <summary>
        /// `categoryScope` is attached to `root` before the layout is built, and `ReplaceSnapshot`
        /// runs only after `BuildLayout` has created the controls it fills. Fonts and palette are
        /// applied last so they reach every control that was created.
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
            // Keeps the master grid stretched to the client area with equal margins whenever the
            // form lays itself out.
            Layout += delegate { AlignMasterGrid(); };
        }

        /// <summary>
        /// Installs a new snapshot and resets the expression to one branch per category, with every
        /// category checked. Any global conditions and branch conditions built earlier are
        /// discarded; `RestoreEditorState` can put them back. Throws on null.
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
            // Checking items here must not schedule deferred syncs. One explicit sync follows once
            // the branches are cleared.
            rebuildingCategories = true;
            categories.Items.Clear();
            foreach (CategoryDescriptor category in Snapshot.Categories)
            {
                int index = categories.Items.Add(category);
                categories.SetItemChecked(index, true);
            }
            rebuildingCategories = false;
            categoryBranches.Clear();
            categoryScope.Children.Clear();
            // `root` is emptied and `categoryScope` re-added so the invariant that it is the first
            // child holds even after global nodes are removed.
            root.Children.Clear();
            root.Children.Add(categoryScope);
            // Creates a fresh branch for every checked category, redraws the tree, then recounts
            // and refreshes the editor.
            SyncCategoryBranches();
            UpdateCounts();
            refresh.Enabled = true;
        }

        /// <summary>
        /// Saves the current expression apart from the category structure. Global nodes are saved
        /// under `GlobalConditions`, each category branch is saved by category id, and the two
        /// parameter radio settings are saved alongside. The state holds the results of `Clone`,
        /// not the live nodes.
        /// </summary>
        public FilterEditorState CaptureEditorState()
        {
            FilterEditorState state = new FilterEditorState
            {
                ParameterScope = typeParameters.Checked ? ParameterScope.Type : ParameterScope.Instance,
                AvailableToSome = availableToSome.Checked
            };
            // `categoryScope` is skipped because its branches are saved by id below. Restoring can
            // then match them against whichever categories the current snapshot has.
            foreach (FilterNode child in root.Children.Where(delegate(FilterNode node) { return !ReferenceEquals(node, categoryScope); }))
                state.GlobalConditions.Children.Add(child.Clone());
            foreach (KeyValuePair<long, FilterGroup> branch in categoryBranches)
                state.CategoryBranches.Add(branch.Key, (FilterGroup)branch.Value.Clone());
            return state;
        }

        /// <summary>
        /// Rebuilds the expression from a saved state against the current category list. A category
        /// is checked only if the state has a branch for its id. Saved branches for ids not in the
        /// list are ignored. A null state leaves everything unchanged.
        /// </summary>
        public void RestoreEditorState(FilterEditorState state)
        {
            if (state == null) return;
            root.Children.Clear();
            root.Children.Add(categoryScope);
            categoryScope.Children.Clear();
            categoryBranches.Clear();
            rebuildingCategories = true;
            try
            {
                for (int i = 0; i < categories.Items.Count; i++)
                {
                    CategoryDescriptor category = (CategoryDescriptor)categories.Items[i];
                    FilterGroup saved;
                    // For example, if the state has branches for ids 10 and 20 and the list shows
                    // 10 and 30, then 10 is checked with its saved branch, 30 is unchecked, and 20
                    // is dropped.
                    bool restored = state.CategoryBranches.TryGetValue(category.Id, out saved);
                    categories.SetItemChecked(i, restored);
                    if (!restored) continue;
                    // A clone of the saved branch is attached, so later edits do not reach back
                    // into the stored state object.
                    FilterGroup branch = (FilterGroup)saved.Clone();
                    categoryBranches.Add(category.Id, branch);
                    categoryScope.Children.Add(branch);
                }
            }
            finally { rebuildingCategories = false; }

            // Global nodes go after `categoryScope`, which keeps it the first child of `root`.
            foreach (FilterNode global in state.GlobalConditions.Children)
                root.Children.Add(global.Clone());
            // The radios are written under the loading flag. Otherwise each assignment would
            // rebuild the catalog before the other radio has been set.
            loadingEditor = true;
            try
            {
                typeParameters.Checked = state.ParameterScope == ParameterScope.Type;
                instanceParameters.Checked = !typeParameters.Checked;
                availableToSome.Checked = state.AvailableToSome;
                commonOnly.Checked = !state.AvailableToSome;
            }
            finally { loadingEditor = false; }
            // Passing null selects the first category branch, or `root` if there is none. That
            // selection runs `RefreshEditor` through `AfterSelect`.
            RebuildTree(null);
            RefreshEditor();
            UpdateCounts();
            status.Text = "Previous conditions restored for this selection.";
        }

        /// <summary>
        /// Called when the captured selection no longer fits the model. Apply stays disabled until
        /// `ReplaceSnapshot` clears `stale`. Refresh stays available so the user can capture again.
        /// </summary>
        public void MarkStale(string message)
        {
            stale = true;
            SetBusy(false);
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            status.Text = message;
            status.ForeColor = ZalnetraUi.Danger;
            apply.Enabled = false;
            refresh.Enabled = true;
        }

        /// <summary>
        /// Locks the form while the owner works on a request. The completion methods re-enable
        /// Refresh, and `UpdateCounts` or `RefreshValueEditor` re-enable Apply and Add.
        /// </summary>
        public void BeginRequest()
        {
            SetBusy(true);
            apply.Enabled = false;
            refresh.Enabled = false;
            addCondition.Enabled = false;
        }

        /// <summary>
        /// Ends any request. Pending parse targets are dropped, the message is shown (in red when
        /// `error` is set), and the buttons that `BeginRequest` disabled are restored through
        /// `RefreshEditor` and `UpdateCounts`.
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
        /// Finishes a ParseNumber request. A null condition is treated as a failed parse and shows
        /// `error`. Otherwise the parsed condition is committed into the remembered group, or it
        /// replaces the remembered condition when one was being edited.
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
            // Without a remembered group, as on the shortcut path from `AddConditionFromEditor`,
            // the group selected right now is used.
            FilterGroup target = pendingConditionGroup ?? SelectedGroup();
            FilterCondition previous = pendingConditionTarget;
            pendingConditionGroup = null;
            pendingConditionTarget = null;
            // Commit fails if the target group has been removed from `root`, or the condition
            // being replaced is no longer in that group, for example after a reset while the parse
            // was pending.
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

        /// <summary>
        /// Reports a successful Apply and closes the form. `Close` is queued with `BeginInvoke`, so
        /// it runs after the current call stack unwinds rather than inside the owner's call.
        /// </summary>
        public void CompleteApply(int count)
        {
            busy = false;
            status.Text = "Revit selection replaced with " + count + " matching element(s).";
            status.ForeColor = ZalnetraUi.Positive;
            BeginInvoke(new MethodInvoker(delegate { Close(); }));
        }

        /// <summary>
        /// Master grid has three columns (288 px categories, 16 px gap, remaining width for the
        /// expression editor) and four rows (56 px counts, stretch area, 28 px status, 48 px
        /// footer). Counts, status and footer each span all three columns.
        /// </summary>
        private void BuildLayout()
        {
            TableLayoutPanel master = new TableLayoutPanel
            {
                Name = "masterGrid",
                Location = new Point(28, 28),
                Size = new Size(1064, 644),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                ColumnCount = 3,
                RowCount = 4,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 288));
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16));
            master.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            master.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            master.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            master.Controls.Add(BuildCounts(), 0, 0);
            // Looks up the counts panel just placed at (0,0) so that it can span the grid.
            master.SetColumnSpan(master.GetControlFromPosition(0, 0), 3);
            master.Controls.Add(BuildCategoryPanel(), 0, 1);
            master.Controls.Add(BuildExpressionPanel(), 2, 1);
            status.Name = "status";
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true;
            status.Margin = Padding.Empty;
            ZalnetraUi.StyleNote(status);
            master.Controls.Add(status, 0, 2);
            master.SetColumnSpan(status, 3);
            master.Controls.Add(BuildFooter(), 0, 3);
            master.SetColumnSpan(master.GetControlFromPosition(0, 3), 3);
            Controls.Add(master);
            masterGrid = master;
        }

        /// <summary>
        /// Keeps the grid's left offset as the margin on the right and bottom too. With the initial
        /// 1120×700 client area and the grid at (28,28), this yields 1064×644. A client area
        /// narrower than twice the margin clamps the size to 0.
        /// </summary>
        private void AlignMasterGrid()
        {
            if (masterGrid == null) return;
            int margin = masterGrid.Left;
            Size wanted = new Size(
                Math.Max(0, ClientSize.Width - margin * 2),
                Math.Max(0, ClientSize.Height - masterGrid.Top - margin));
            // The size is assigned only when it differs, so the resize does not set off needless
            // layout passes from this handler.
            if (masterGrid.Size != wanted) masterGrid.Size = wanted;
        }

        private Control BuildCounts()
        {
            TableLayoutPanel counts = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            // Three columns of a third each hold the Original, Matching and Excluded labels.
            for (int i = 0; i < 3; i++) counts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
            ConfigureCount(originalCount, "Original", ContentAlignment.MiddleLeft);
            ConfigureCount(matchingCount, "Matching", ContentAlignment.MiddleCenter);
            ConfigureCount(excludedCount, "Excluded", ContentAlignment.MiddleRight);
            counts.Controls.Add(originalCount, 0, 0);
            counts.Controls.Add(matchingCount, 1, 0);
            counts.Controls.Add(excludedCount, 2, 0);
            return counts;
        }

        /// <summary>
        /// `Tag` keeps the plain caption and `Name` becomes, for example, "originalCount". The
        /// label text itself is written later by `UpdateCounts`.
        /// </summary>
        private static void ConfigureCount(Label label, string name, ContentAlignment alignment)
        {
            label.Name = name.ToLowerInvariant() + "Count";
            label.Tag = name;
            label.Dock = DockStyle.Fill;
            label.TextAlign = alignment;
            label.Margin = Padding.Empty;
        }

        /// <summary>
        /// Left column: title, the category checklist, and Select All / Clear buttons.
        /// </summary>
        private Control BuildCategoryPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Name = "categoryPanel", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Label title = new Label { Text = "CATEGORIES IN CAPTURED SELECTION", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
            ZalnetraUi.StyleSectionTitle(title);
            categories.Name = "categories";
            categories.Dock = DockStyle.Fill;
            categories.CheckOnClick = false;
            categories.IntegralHeight = false;
            categories.HorizontalScrollbar = true;
            categories.Margin = Padding.Empty;
            // `ItemCheck` fires before the item's new state reaches `CheckedItems`, so the sync is
            // queued with `BeginInvoke` to read the updated state. The handle check is needed
            // because `BeginInvoke` requires a created handle. The disposal re-check covers the
            // form closing before the queued call runs.
            categories.ItemCheck += delegate
            {
                if (!rebuildingCategories && IsHandleCreated && !IsDisposed)
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        if (!IsDisposed && !Disposing) SyncCategoryBranches();
                    }));
            };
            // Two equal columns with an 8 px gap column between them, so the buttons go into
            // columns 0 and 2.
            TableLayoutPanel actions = EqualActions(2);
            Button all = NewButton("selectAll", "Select All");
            Button none = NewButton("clear", "Clear");
            all.Click += delegate { SetAllCategories(true); };
            none.Click += delegate { SetAllCategories(false); };
            actions.Controls.Add(all, 0, 0);
            actions.Controls.Add(none, 2, 0);
            panel.Controls.Add(title, 0, 0);
            panel.Controls.Add(categories, 0, 1);
            panel.Controls.Add(actions, 0, 2);
            return panel;
        }

        /// <summary>
        /// Right column, top to bottom: title, the expression tree (stretching), group logic and
        /// structure buttons, instance/type scope, common/partial catalog choice, parameter and
        /// operator, value inputs, and edit actions.
        /// </summary>
        private Control BuildExpressionPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Name = "expressionPanel", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Label title = new Label { Text = "GROUPED FILTER EXPRESSION", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
            ZalnetraUi.StyleSectionTitle(title);
            expressionTree.Name = "expressionTree";
            expressionTree.Dock = DockStyle.Fill;
            expressionTree.HideSelection = false;
            expressionTree.FullRowSelect = true;
            expressionTree.ShowLines = true;
            expressionTree.Margin = Padding.Empty;
            // Each selection change reloads the editor, so picking a condition enters edit mode
            // and picking a group leaves it.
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

        /// <summary>
        /// Row with AND/OR toggles, "+ Group" and "Remove". The AND/OR pair are radio buttons drawn
        /// as buttons, so exactly one shows as pressed.
        /// </summary>
        private Control BuildGroupControls()
        {
            TableLayoutPanel groups = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 6, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 16));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            andButton.Name = "andSegment"; andButton.Text = "AND"; andButton.Appearance = Appearance.Button;
            andButton.Dock = DockStyle.Fill; andButton.TextAlign = ContentAlignment.MiddleCenter; andButton.Margin = Padding.Empty;
            orButton.Name = "orSegment"; orButton.Text = "OR"; orButton.Appearance = Appearance.Button;
            orButton.Dock = DockStyle.Fill; orButton.TextAlign = ContentAlignment.MiddleCenter; orButton.Margin = Padding.Empty;
            // Both toggles share one handler that reads `orButton.Checked`, so the result is the
            // same whichever toggle raised the event.
            andButton.CheckedChanged += ChangeSelectedLogic;
            orButton.CheckedChanged += ChangeSelectedLogic;
            addGroup.Name = "addGroup"; addGroup.Text = "+ Group"; addGroup.Dock = DockStyle.Fill; addGroup.Margin = Padding.Empty;
            addGroup.Click += delegate { AddNestedGroup(); };
            remove.Name = "remove"; remove.Text = "Remove"; remove.Dock = DockStyle.Fill; remove.Margin = Padding.Empty;
            remove.Click += delegate { RemoveSelectedNode(); };
            groups.Controls.Add(andButton, 0, 0);
            groups.Controls.Add(orButton, 1, 0);
            groups.Controls.Add(addGroup, 3, 0);
            groups.Controls.Add(remove, 5, 0);
            return groups;
        }

        /// <summary>
        /// Chooses whether the parameter list offers only parameters common to every category in
        /// scope, or also those found on some of them.
        /// </summary>
        private Control BuildCatalogControls()
        {
            TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            commonOnly.Name = "commonOnly"; commonOnly.Text = "Common to all"; commonOnly.Checked = true;
            commonOnly.Dock = DockStyle.Fill; commonOnly.Margin = Padding.Empty;
            availableToSome.Name = "availableToSome"; availableToSome.Text = "Available to some";
            availableToSome.Dock = DockStyle.Fill; availableToSome.Margin = Padding.Empty;
            // User changes rebuild the parameter list. Changes made by code under `loadingEditor`
            // do not.
            commonOnly.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            availableToSome.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            controls.Controls.Add(commonOnly, 0, 0);
            controls.Controls.Add(availableToSome, 1, 0);
            return controls;
        }

        /// <summary>
        /// Instance/Type toggle pair. It filters the parameter list by `ParameterScope`, and
        /// `RefreshEditor` sets it to match a condition being edited.
        /// </summary>
        private Control BuildParameterScopes()
        {
            TableLayoutPanel scopes = EqualActions(2);
            scopes.Name = "parameterScopes";
            instanceParameters.Name = "instanceParameters"; instanceParameters.Text = "Instance Parameters";
            typeParameters.Name = "typeParameters"; typeParameters.Text = "Type Parameters";
            instanceParameters.Checked = true;
            foreach (RadioButton scope in new RadioButton[] { instanceParameters, typeParameters })
            {
                scope.Appearance = Appearance.Button; scope.Dock = DockStyle.Fill;
                scope.TextAlign = ContentAlignment.MiddleCenter; scope.Margin = Padding.Empty;
                scope.CheckedChanged += delegate { if (!loadingEditor) RefreshParameterCatalog(); };
            }
            scopes.Controls.Add(instanceParameters, 0, 0);
            scopes.Controls.Add(typeParameters, 2, 0);
            return scopes;
        }

        /// <summary>
        /// Parameter and operator drop-downs form the head of a refresh chain: a new parameter
        /// refills the operators, and a new operator refills the captured value choices.
        /// </summary>
        private Control BuildConditionRow()
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            parameterBox.Name = "parameterBox";
            parameterBox.DropDownStyle = ComboBoxStyle.DropDownList;
            parameterBox.Dock = DockStyle.Fill; parameterBox.Margin = Padding.Empty;
            parameterBox.SelectedIndexChanged += delegate { RefreshOperators(); };
            operatorBox.Name = "operatorBox";
            operatorBox.DropDownStyle = ComboBoxStyle.DropDownList;
            operatorBox.Dock = DockStyle.Fill; operatorBox.Margin = Padding.Empty;
            operatorBox.SelectedIndexChanged += delegate { RefreshChoices(); };
            row.Controls.Add(parameterBox, 0, 0);
            row.Controls.Add(operatorBox, 2, 0);
            return row;
        }

        private Control BuildValueRow()
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            firstValue.Name = "firstValue"; firstValue.Dock = DockStyle.Fill; firstValue.Margin = Padding.Empty;
            secondValue.Name = "secondValue"; secondValue.Dock = DockStyle.Fill; secondValue.Margin = Padding.Empty;
            choiceValue.Name = "choiceValue"; choiceValue.DropDownStyle = ComboBoxStyle.DropDownList;
            choiceValue.Dock = DockStyle.Fill; choiceValue.Margin = Padding.Empty;
            // A change of captured value re-evaluates whether Add can be enabled.
            choiceValue.SelectedIndexChanged += delegate { RefreshValueEditor(); };
            valueHint.Name = "valueHint"; valueHint.Text = "No value required"; valueHint.Dock = DockStyle.Fill;
            valueHint.TextAlign = ContentAlignment.MiddleLeft; valueHint.Margin = Padding.Empty;
            ZalnetraUi.StyleNote(valueHint);
            row.Controls.Add(firstValue, 0, 0);
            row.Controls.Add(secondValue, 2, 0);
            // choiceValue and valueHint share cell (0,0) and span the whole row with the text
            // boxes. RefreshValueEditor makes only the relevant ones visible.
            // Windows Forms lays out only the visible ones; Mono places every control and can only
            // add columns for an overlapping one that spans the row, so the row grows sideways.
            row.GrowStyle = TableLayoutPanelGrowStyle.AddColumns;
            row.Controls.Add(choiceValue, 0, 0); row.SetColumnSpan(choiceValue, 3);
            row.Controls.Add(valueHint, 0, 0); row.SetColumnSpan(valueHint, 3);
            return row;
        }

        /// <summary>
        /// Reset / Cancel Edit / Add row. It is built with three equal columns, but
        /// `AlignEditActions` turns every column absolute and collapses the middle one when nothing
        /// is being edited.
        /// </summary>
        private Control BuildEditActions()
        {
            TableLayoutPanel actions = EqualActions(3);
            actions.Name = "editActions";
            editActions = actions;
            // Column widths are recomputed on every layout of this panel, so they track resizing.
            actions.Layout += delegate { UpdateEditActions(); };
            addCondition.Name = "addCondition";
            addCondition.Text = "+ Condition";
            addCondition.Dock = DockStyle.Fill;
            addCondition.Margin = Padding.Empty;
            addCondition.Click += delegate { AddConditionFromEditor(); };
            Button clear = NewButton("clearExpression", "Reset Conditions");
            clear.Click += delegate { ResetConditions(); };
            cancelEdit.Name = "cancelEdit"; cancelEdit.Text = "Cancel Edit";
            cancelEdit.Dock = DockStyle.Fill; cancelEdit.Margin = Padding.Empty;
            // Rebuilding the tree with the containing group selected ends edit mode, because
            // `RefreshEditor` clears `editingCondition` when a group is selected. Unsaved editor
            // values are simply dropped.
            cancelEdit.Click += delegate { RebuildTree(SelectedGroup()); };
            actions.Controls.Add(clear, 0, 0);
            actions.Controls.Add(cancelEdit, 2, 0);
            actions.Controls.Add(addCondition, 4, 0);
            return actions;
        }

        /// <summary>
        /// Footer has seven columns: Refresh in a 160 px column at the left, a stretch column, then
        /// Cancel and Apply in 140 px columns at 4 and 6 with 8 px gaps. Column 2 stays empty.
        /// </summary>
        private Control BuildFooter()
        {
            TableLayoutPanel footer = new TableLayoutPanel { Name = "footerActions", Dock = DockStyle.Fill, ColumnCount = 7, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            refresh.Name = "refresh"; refresh.Text = "Refresh Capture";
            refresh.Dock = DockStyle.Fill; refresh.Margin = Padding.Empty;
            refresh.Click += delegate { Raise(new FilterSelectionRequest { Kind = FilterSelectionRequestKind.Refresh }); };
            Button cancel = NewButton("cancel", "Cancel");
            cancel.DialogResult = DialogResult.Cancel;
            cancel.Click += delegate { Close(); };
            apply.Name = "apply";
            apply.Text = "Apply";
            apply.Dock = DockStyle.Fill;
            apply.Margin = Padding.Empty;
            // Apply sends a clone of the whole expression together with the snapshot it was built
            // against.
            apply.Click += delegate { Raise(new FilterSelectionRequest { Kind = FilterSelectionRequestKind.Apply, Snapshot = Snapshot, Expression = root.Clone() }); };
            footer.Controls.Add(refresh, 0, 0);
            footer.Controls.Add(cancel, 4, 0);
            footer.Controls.Add(apply, 6, 0);
            // Escape triggers Cancel and Enter triggers Apply.
            CancelButton = cancel;
            AcceptButton = apply;
            return footer;
        }

        /// <summary>
        /// Builds `count` equal percent columns separated by 8 px gap columns, so content goes in
        /// even columns. For `count` 3 that gives five columns: 33.3%, 8, 33.3%, 8, 33.3%.
        /// </summary>
        private static TableLayoutPanel EqualActions(int count)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = count * 2 - 1, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0, 8, 0, 0) };
            for (int i = 0; i < count; i++)
            {
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / count));
                if (i < count - 1) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            }
            return panel;
        }

        private static Button NewButton(string name, string text)
        {
            return new Button { Name = name, Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty };
        }

        /// <summary>
        /// Checks or unchecks every category with `ItemCheck` suppressed, then syncs once.
        /// </summary>
        private void SetAllCategories(bool value)
        {
            rebuildingCategories = true;
            for (int i = 0; i < categories.Items.Count; i++) categories.SetItemChecked(i, value);
            rebuildingCategories = false;
            SyncCategoryBranches();
        }

        /// <summary>
        /// Makes `categoryBranches` and `categoryScope` agree with the checked categories. Branches
        /// of unchecked categories are removed together with any conditions they held. Newly
        /// checked categories get a fresh branch. Branches that stay checked keep their conditions.
        /// </summary>
        private void SyncCategoryBranches()
        {
            HashSet<long> checkedIds = new HashSet<long>(categories.CheckedItems.Cast<CategoryDescriptor>().Select(delegate(CategoryDescriptor item) { return item.Id; }));
            // The keys to remove are copied with `ToList` first, because the dictionary is
            // modified inside the loop.
            foreach (long id in categoryBranches.Keys.Where(delegate(long item) { return !checkedIds.Contains(item); }).ToList())
            {
                categoryScope.Children.Remove(categoryBranches[id]);
                categoryBranches.Remove(id);
            }
            foreach (CategoryDescriptor category in Snapshot.Categories.Where(delegate(CategoryDescriptor item) { return checkedIds.Contains(item.Id); }))
            {
                if (categoryBranches.ContainsKey(category.Id)) continue;
                // A new branch is AND-ed and starts with a locked "Category equals" condition, so
                // everything added to it applies only to that category's elements. The lock stops
                // the user from removing or editing it.
                FilterGroup branch = new FilterGroup { Logic = FilterLogic.And };
                branch.Children.Add(new FilterCondition
                {
                    FieldKind = FilterFieldKind.Category,
                    CategoryId = category.Id,
                    FieldLabel = category.Name,
                    Operator = FilterOperator.Equals,
                    Locked = true
                });
                categoryBranches[category.Id] = branch;
                // New branches are appended to the end of `categoryScope`. A category checked
                // again later therefore appears after those that stayed checked.
                categoryScope.Children.Add(branch);
            }
            RebuildTree(null);
            UpdateCounts();
            RefreshEditor();
        }

        /// <summary>
        /// Removes global nodes and strips each branch back to its category condition, with logic
        /// reset to AND. `First` expects every branch to still hold that condition, which
        /// `RemoveSelectedNode` preserves by refusing locked conditions.
        /// </summary>
        private void ResetConditions()
        {
            root.Children.Clear();
            root.Children.Add(categoryScope);
            foreach (FilterGroup branch in categoryBranches.Values)
            {
                FilterCondition category = branch.Children.OfType<FilterCondition>().First(delegate(FilterCondition item) { return item.FieldKind == FilterFieldKind.Category; });
                branch.Children.Clear();
                branch.Children.Add(category);
                branch.Logic = FilterLogic.And;
            }
            RebuildTree(categoryBranches.Values.FirstOrDefault());
            UpdateCounts();
        }

        /// <summary>
        /// Redraws the whole tree from `root` and reselects `select`. Because the nodes are
        /// rebuilt, it falls back to the first category branch and then to the root when the
        /// requested node is no longer in the expression.
        /// </summary>
        private void RebuildTree(FilterNode select)
        {
            expressionTree.BeginUpdate();
            expressionTree.Nodes.Clear();
            TreeNode rootNode = BuildTreeNode(root, "ALL FILTERS (AND)");
            expressionTree.Nodes.Add(rootNode);
            rootNode.ExpandAll();
            expressionTree.EndUpdate();
            TreeNode target = FindTreeNode(expressionTree.Nodes, select)
                ?? FindTreeNode(expressionTree.Nodes, categoryBranches.Values.FirstOrDefault())
                ?? rootNode;
            // Setting the selection raises `AfterSelect`, which runs `RefreshEditor` for the new
            // target.
            expressionTree.SelectedNode = target;
        }

        /// <summary>
        /// Creates the tree node for one filter node and its children recursively, with `Tag`
        /// pointing back at the filter node. A category branch is labelled by its locked category
        /// condition, for example "Walls (AND)". Other groups read "AND GROUP" or "OR GROUP".
        /// </summary>
        private TreeNode BuildTreeNode(FilterNode node, string forcedText)
        {
            string text = forcedText;
            FilterGroup group = node as FilterGroup;
            FilterCondition condition = node as FilterCondition;
            if (text == null && group != null)
            {
                if (ReferenceEquals(group, categoryScope))
                {
                    text = "CATEGORY BRANCHES (OR)";
                }
                else
                {
                    FilterCondition category = group.Children.OfType<FilterCondition>().FirstOrDefault(delegate(FilterCondition item) { return item.FieldKind == FilterFieldKind.Category && item.Locked; });
                    text = category == null ? group.Logic.ToString().ToUpperInvariant() + " GROUP" : category.FieldLabel + " (" + group.Logic.ToString().ToUpperInvariant() + ")";
                }
            }
            if (condition != null) text = Describe(condition);
            TreeNode treeNode = new TreeNode(text ?? "GROUP") { Tag = node };
            if (group != null)
            {
                foreach (FilterNode child in group.Children)
                    treeNode.Nodes.Add(BuildTreeNode(child, null));
            }
            return treeNode;
        }

        /// <summary>
        /// Produces a label such as "Width  &gt; 1200", with two spaces before the operator.
        /// Display text saved with the condition is preferred over reformatting the stored number,
        /// and the four value-less operators get no operand.
        /// </summary>
        private static string Describe(FilterCondition condition)
        {
            if (condition.FieldKind == FilterFieldKind.Category) return "Category is " + condition.FieldLabel;
            string operand = string.Empty;
            if (condition.Operator == FilterOperator.BetweenInclusive)
                operand = " " + (condition.DisplayOperand ?? condition.NumberOperand.ToString(CultureInfo.CurrentCulture)) + " and " + (condition.SecondDisplayOperand ?? condition.SecondNumberOperand.ToString(CultureInfo.CurrentCulture));
            else if (condition.Operator != FilterOperator.IsUnavailable
                  && condition.Operator != FilterOperator.IsAvailable
                  && condition.Operator != FilterOperator.IsEmpty
                  && condition.Operator != FilterOperator.HasValue)
            {
                if (condition.ValueKind == FilterValueKind.Number) operand = " " + (condition.DisplayOperand ?? condition.NumberOperand.ToString(CultureInfo.CurrentCulture));
                else if (condition.ValueKind == FilterValueKind.Integer || condition.ValueKind == FilterValueKind.YesNo) operand = " " + (condition.DisplayOperand ?? condition.IntegerOperand.ToString(CultureInfo.CurrentCulture));
                else if (condition.ValueKind == FilterValueKind.Reference) operand = " " + (condition.DisplayOperand ?? condition.ReferenceOperand);
                else operand = " " + (condition.DisplayOperand ?? condition.TextOperand);
            }
            return condition.FieldLabel + "  " + OperatorLabel(condition.Operator) + operand;
        }

        /// <summary>
        /// Depth-first search for the tree node whose `Tag` is this very object, compared by
        /// reference. A null tag finds nothing.
        /// </summary>
        private static TreeNode FindTreeNode(TreeNodeCollection nodes, object tag)
        {
            if (tag == null) return null;
            foreach (TreeNode node in nodes)
            {
                if (node.Tag == tag) return node;
                TreeNode found = FindTreeNode(node.Nodes, tag);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Resolves the group that edits target: a selected group itself, or the parent group of a
        /// selected condition. With no selection, or a parentless node, it falls back to `root`.
        /// </summary>
        private FilterGroup SelectedGroup()
        {
            TreeNode selected = expressionTree.SelectedNode;
            if (selected == null) return root;
            FilterGroup group = selected.Tag as FilterGroup;
            if (group != null) return group;
            return selected.Parent == null ? root : selected.Parent.Tag as FilterGroup;
        }

        /// <summary>
        /// Synchronises every editor control with the current tree selection: logic toggles, button
        /// enablement, catalog mode, edit mode, and the parameter/operator/value fields.
        /// </summary>
        private void RefreshEditor()
        {
            FilterGroup group = SelectedGroup();
            // `root` and `categoryScope` have fixed logic (AND and OR), so the toggles are
            // disabled for both.
            bool rootSelected = ReferenceEquals(group, root) || ReferenceEquals(group, categoryScope);
            andButton.Enabled = !rootSelected;
            orButton.Enabled = !rootSelected;
            // Handlers are detached while the toggles are set to mirror the group. Otherwise the
            // assignment would write the logic back and rebuild the tree from inside a selection
            // change.
            andButton.CheckedChanged -= ChangeSelectedLogic;
            orButton.CheckedChanged -= ChangeSelectedLogic;
            andButton.Checked = group != null && group.Logic == FilterLogic.And;
            orButton.Checked = group != null && group.Logic == FilterLogic.Or;
            andButton.CheckedChanged += ChangeSelectedLogic;
            orButton.CheckedChanged += ChangeSelectedLogic;
            addGroup.Enabled = !busy && group != null && !ReferenceEquals(group, categoryScope);
            FilterCondition selectedCondition = expressionTree.SelectedNode == null ? null : expressionTree.SelectedNode.Tag as FilterCondition;
            // Remove is enabled for an unlocked condition, or for a nested group that is neither
            // `root`, `categoryScope` nor a category branch. These are the same cases
            // `RemoveSelectedNode` accepts.
            remove.Enabled = !busy && ((selectedCondition != null && !selectedCondition.Locked)
                || (!busy && group != null && !rootSelected && !categoryBranches.Values.Contains(group)));
            bool rootTarget = ReferenceEquals(group, root);
            availableToSome.Enabled = !rootTarget;
            // At the root, parameters span every checked category, so only the "common to all"
            // list is offered.
            if (rootTarget) commonOnly.Checked = true;
            // Only unlocked parameter conditions are editable. Selecting a group or a locked
            // category condition leaves edit mode.
            editingCondition = selectedCondition != null && !selectedCondition.Locked
                && selectedCondition.FieldKind == FilterFieldKind.Parameter ? selectedCondition : null;
            loadingEditor = true;
            try
            {
                if (editingCondition != null)
                {
                    ParameterDescriptor selected = EditingDescriptor();
                    // The scope radios follow the edited parameter's scope, so the catalog rebuilt
                    // next contains that parameter.
                    typeParameters.Checked = selected.Scope == ParameterScope.Type;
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
            ParameterDescriptor descriptor = Snapshot.Parameters.FirstOrDefault(delegate(ParameterDescriptor parameter) { return parameter.StableKey == editingCondition.ParameterKey; });
            if (descriptor == null)
            {
                descriptor = new ParameterDescriptor();
                descriptor.StableKey = editingCondition.ParameterKey;
                descriptor.Label = editingCondition.FieldLabel;
                descriptor.DisplayLabel = editingCondition.FieldLabel + " (unavailable)";
                descriptor.Scope = editingCondition.ParameterScope;
                descriptor.ValueKind = editingCondition.ValueKind;
                descriptor.DataTypeToken = editingCondition.DataTypeToken;
                descriptor.NumericToleranceInternal = editingCondition.NumericToleranceInternal;
            }
            return descriptor;
        }

        /// <summary>
        /// Copies the edited condition's operator and operands into the editor. It runs after
        /// `RefreshParameterCatalog`, whose parameter and operator selection has already filled the
        /// operator and captured-value lists being searched here.
        /// </summary>
        private void LoadConditionValues()
        {
            FilterCondition condition = editingCondition;
            OperatorChoice choice = operatorBox.Items.Cast<OperatorChoice>().FirstOrDefault(delegate(OperatorChoice item) { return item.Value == condition.Operator; });
            if (choice != null) operatorBox.SelectedItem = choice;
            // Text conditions show their raw text. Other kinds show the text the user originally
            // typed, or the stored number formatted in the current culture when none was kept.
            firstValue.Text = condition.ValueKind == FilterValueKind.Text
                ? condition.TextOperand ?? string.Empty
                : condition.DisplayOperand
                ?? (condition.ValueKind == FilterValueKind.Number
                    ? condition.NumberOperand.ToString(CultureInfo.CurrentCulture)
                    : condition.IntegerOperand.ToString(CultureInfo.CurrentCulture));
            secondValue.Text = condition.SecondDisplayOperand ?? condition.SecondNumberOperand.ToString(CultureInfo.CurrentCulture);
            // Equals and NotEquals pick from captured values, so the saved value is matched by
            // identity against the current list instead of being typed back in.
            if (UsesCapturedValues(condition.Operator))
            {
                CapturedValue saved = new CapturedValue
                {
                    Kind = condition.ValueKind, Text = condition.TextOperand,
                    Number = condition.NumberOperand, Integer = condition.IntegerOperand,
                    StableReference = condition.ReferenceOperand
                };
                StringComparer comparer = ValueComparer(condition.ValueKind);
                choiceValue.SelectedItem = choiceValue.Items.Cast<CapturedChoice>().FirstOrDefault(delegate(CapturedChoice item) { return comparer.Equals(ValueIdentity(item.Value), ValueIdentity(saved)); });
                // When the saved value does not occur in this capture, nothing is selected, which
                // keeps Add/Save disabled until the user picks a value.
                if (choiceValue.SelectedItem == null)
                {
                    status.Text = "Saved value is not in this capture.";
                    status.ForeColor = ZalnetraUi.TextMuted;
                }
            }
        }

        /// <summary>
        /// Runs `AlignEditActions` at most once at a time. Changing column widths and calling
        /// `ResumeLayout` raise this panel's `Layout` event, which calls back here.
        /// </summary>
        private void UpdateEditActions()
        {
            if (aligningEditActions) return;
            aligningEditActions = true;
            try
            {
                AlignEditActions();
            }
            finally { aligningEditActions = false; }
        }

        /// <summary>
        /// Splits the row width into absolute columns. With the 8 px top padding as gap and a 701
        /// px client width, editing gives 701−16 = 685 px, so the widths are 229, 8, 228, 8, 228.
        /// Without editing, 701−8 = 693 px gives 347, 0, 0, 8, 346, which collapses the Cancel Edit
        /// cell.
        /// </summary>
        private void AlignEditActions()
        {
            bool editing = editingCondition != null;
            addCondition.Text = editing ? "Save Changes" : "+ Condition";
            cancelEdit.Visible = editing;
            int columnCount = editing ? 3 : 2;
            int gap = editActions.Padding.Top;
            int width = Math.Max(0, editActions.ClientSize.Width - editActions.Padding.Horizontal - gap * (columnCount - 1));
            int baseWidth = width / columnCount;
            int remainder = width % columnCount;
            int[] widths = editing
                ? new int[] { baseWidth + (remainder > 0 ? 1 : 0), gap, baseWidth + (remainder > 1 ? 1 : 0), gap, baseWidth }
                : new int[] { baseWidth + remainder, 0, 0, gap, baseWidth };
            editActions.SuspendLayout();
            try
            {
                for (int i = 0; i < widths.Length; i++)
                {
                    ColumnStyle style = editActions.ColumnStyles[i];
                    // The original percent columns are converted to absolute once. Values are
                    // written only when they change, to avoid extra layout passes.
                    if (style.SizeType != SizeType.Absolute) style.SizeType = SizeType.Absolute;
                    if (style.Width != widths[i]) style.Width = widths[i];
                }
            }
            finally { editActions.ResumeLayout(); }
        }

        /// <summary>
        /// Sets the selected group's logic from the toggles. `root` and `categoryScope` are skipped
        /// because their logic is fixed.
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
        /// Adds an empty AND group under the selected group, or under a selected condition's group,
        /// and selects the new group. `categoryScope` is refused.
        /// </summary>
        private void AddNestedGroup()
        {
            FilterGroup selected = SelectedGroup();
            if (selected == null || ReferenceEquals(selected, categoryScope)) return;
            FilterGroup group = new FilterGroup { Logic = FilterLogic.And };
            selected.Children.Add(group);
            RebuildTree(group);
            UpdateCounts();
        }

        /// <summary>
        /// Deletes the selected node from wherever it sits in the expression. Locked category
        /// conditions, `root`, `categoryScope` and category branches are refused, so each branch
        /// keeps its category condition.
        /// </summary>
        private void RemoveSelectedNode()
        {
            if (expressionTree.SelectedNode == null) return;
            FilterNode node = expressionTree.SelectedNode.Tag as FilterNode;
            FilterCondition condition = node as FilterCondition;
            if (node == null || condition != null && condition.Locked || ReferenceEquals(node, root) || ReferenceEquals(node, categoryScope) || categoryBranches.Values.Contains(node)) return;
            if (RemoveNode(root, node))
            {
                RebuildTree(null);
                UpdateCounts();
            }
        }

        /// <summary>
        /// Tries the direct children of `parent` first, then recurses into each nested group. It
        /// returns false when the node is not found anywhere below `parent`.
        /// </summary>
        private static bool RemoveNode(FilterGroup parent, FilterNode target)
        {
            if (parent.Children.Remove(target)) return true;
            foreach (FilterGroup child in parent.Children.OfType<FilterGroup>())
                if (RemoveNode(child, target)) return true;
            return false;
        }

        /// <summary>
        /// Refills the parameter drop-down for the selected group. The catalog covers the group's
        /// category scope, is filtered to the chosen instance/type scope, and uses the partial or
        /// common list. The previous parameter stays selected when possible.
        /// </summary>
        private void RefreshParameterCatalog()
        {
            if (Snapshot == null) return;
            FilterGroup selected = SelectedGroup();
            IList<long> categoryIds = GetCategoryScope(selected);
            ParameterCatalog catalog = ParameterCatalog.Build(Snapshot, categoryIds);
            ParameterDescriptor selectedParameter = parameterBox.SelectedItem as ParameterDescriptor;
            // While an edit is loading, the edited condition's key wins over the current
            // selection, so the drop-down lands on that parameter.
            string selectedKey = loadingEditor && editingCondition != null ? editingCondition.ParameterKey : (selectedParameter == null ? null : selectedParameter.StableKey);
            ParameterScope wantedScope = typeParameters.Checked ? ParameterScope.Type : ParameterScope.Instance;
            // The partial list is used only when "Available to some" is both checked and enabled.
            // At the root the common list is always used.
            List<ParameterDescriptor> items = (availableToSome.Checked && availableToSome.Enabled ? catalog.Partial : catalog.Common)
                .Where(delegate(ParameterDescriptor parameter) { return parameter.Scope == wantedScope; }).ToList();
            if (editingCondition != null)
            {
                ParameterDescriptor editing = EditingDescriptor();
                // A parameter that is missing from the current list, for example one outside the
                // capture, is appended so the edited condition's parameter can still be selected.
                if (editing.Scope == wantedScope && items.All(delegate(ParameterDescriptor item) { return item.StableKey != editing.StableKey; })) items.Add(editing);
            }
            parameterBox.BeginUpdate();
            parameterBox.Items.Clear();
            foreach (ParameterDescriptor parameter in items) parameterBox.Items.Add(parameter);
            parameterBox.EndUpdate();
            // Setting the selection starts the chain `RefreshOperators` → `RefreshChoices` →
            // `RefreshValueEditor`. A key that is not found falls back to the first parameter.
            if (parameterBox.Items.Count > 0) parameterBox.SelectedItem = items.FirstOrDefault(delegate(ParameterDescriptor item) { return item.StableKey == selectedKey; }) ?? items[0];
            else { operatorBox.Items.Clear(); RefreshValueEditor(); }
            RefreshValueEditor();
        }

        /// <summary>
        /// Category ids whose elements an edit applies to. A branch, or a group nested inside one,
        /// yields only that branch's category. `root`, `categoryScope` and global groups yield
        /// every checked category. Example: a group inside the id-10 branch gives [10].
        /// </summary>
        private IList<long> GetCategoryScope(FilterGroup target)
        {
            if (target == null || ReferenceEquals(target, root)) return categoryBranches.Keys.ToList();
            foreach (KeyValuePair<long, FilterGroup> pair in categoryBranches)
                if (ContainsGroup(pair.Value, target)) return new List<long> { pair.Key };
            return categoryBranches.Keys.ToList();
        }

        /// <summary>
        /// Reference-based depth-first search through nested groups only. Conditions are never
        /// matched.
        /// </summary>
        private static bool ContainsGroup(FilterGroup parent, FilterGroup target)
        {
            if (ReferenceEquals(parent, target)) return true;
            return parent.Children.OfType<FilterGroup>().Any(delegate(FilterGroup child) { return ContainsGroup(child, target); });
        }

        /// <summary>
        /// Refills operators for the selected parameter's value kind and selects the first one.
        /// That selection triggers `RefreshChoices`.
        /// </summary>
        private void RefreshOperators()
        {
            operatorBox.Items.Clear();
            ParameterDescriptor parameter = parameterBox.SelectedItem as ParameterDescriptor;
            if (parameter == null) { RefreshValueEditor(); return; }
            foreach (FilterOperator value in OperatorsFor(parameter.ValueKind))
                operatorBox.Items.Add(new OperatorChoice { Value = value, Label = OperatorLabel(value) });
            if (operatorBox.Items.Count > 0) operatorBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Text gets 10 operators, Number gets 9 including comparisons and inclusive between, and
        /// every other kind gets only equals, not equals, is unavailable and is available.
        /// </summary>
        private static IEnumerable<FilterOperator> OperatorsFor(FilterValueKind kind)
        {
            if (kind == FilterValueKind.Text) return new FilterOperator[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.Contains, FilterOperator.DoesNotContain, FilterOperator.StartsWith, FilterOperator.EndsWith, FilterOperator.IsEmpty, FilterOperator.HasValue, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
            if (kind == FilterValueKind.Number) return new FilterOperator[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.GreaterThan, FilterOperator.GreaterThanOrEqual, FilterOperator.LessThan, FilterOperator.LessThanOrEqual, FilterOperator.BetweenInclusive, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
            return new FilterOperator[] { FilterOperator.Equals, FilterOperator.NotEquals, FilterOperator.IsUnavailable, FilterOperator.IsAvailable };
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
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Equals and NotEquals take their operand from a list of values actually present in the
        /// capture, not from free text.
        /// </summary>
        private static bool UsesCapturedValues(FilterOperator operation)
        {
            return operation == FilterOperator.Equals
                || operation == FilterOperator.NotEquals;
        }

        /// <summary>
        /// Shows only the value controls the chosen operator needs. The text box is for free-text,
        /// number or integer operands, the second box is for numeric "between", the drop-down is
        /// for captured values, and the hint appears for value-less operators or an empty capture.
        /// Add is enabled only when a captured operator has a value selected.
        /// </summary>
        private void RefreshValueEditor()
        {
            ParameterDescriptor parameter = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice operation = operatorBox.SelectedItem as OperatorChoice;
            bool noValue = operation == null || operation.Value == FilterOperator.IsUnavailable
                || operation.Value == FilterOperator.IsAvailable
                || operation.Value == FilterOperator.IsEmpty
                || operation.Value == FilterOperator.HasValue;
            bool captured = operation != null && UsesCapturedValues(operation.Value);
            bool emptyCapture = captured && choiceValue.Items.Count == 0;
            firstValue.Visible = parameter != null && !noValue && !captured &&
                (parameter.ValueKind == FilterValueKind.Text ||
                 parameter.ValueKind == FilterValueKind.Number ||
                 parameter.ValueKind == FilterValueKind.Integer);
            secondValue.Visible = parameter != null && !noValue &&
                parameter.ValueKind == FilterValueKind.Number &&
                operation.Value == FilterOperator.BetweenInclusive;
            choiceValue.Visible = parameter != null && captured && !emptyCapture;
            valueHint.Text = emptyCapture ? "No values in captured scope" : "No value required";
            valueHint.Visible = noValue || emptyCapture;
            addCondition.Enabled = !busy && parameter != null && operation != null && (!captured || choiceValue.SelectedItem is CapturedChoice);
        }

        /// <summary>
        /// Builds the captured value choices for equals/not equals from elements of the categories
        /// in scope. Values are deduplicated by identity, sorted by kind, and labelled; entries
        /// whose labels still collide get an identity suffix. The first choice is then selected.
        /// </summary>
        private void RefreshChoices()
        {
            choiceValue.Items.Clear();
            ParameterDescriptor descriptor = parameterBox.SelectedItem as ParameterDescriptor;
            OperatorChoice operation = operatorBox.SelectedItem as OperatorChoice;
            if (descriptor == null || operation == null) { RefreshValueEditor(); return; }
            if (UsesCapturedValues(operation.Value))
            {
                HashSet<long> categoryIds = new HashSet<long>(GetCategoryScope(SelectedGroup()));
                IEnumerable<CapturedValue> unique = Snapshot.Elements
                    .Where(delegate(ElementRecord item) { return categoryIds.Contains(item.CategoryId); })
                    .Select(delegate(ElementRecord item)
                    {
                        CapturedValue value;
                        return item.Values.TryGetValue(descriptor.StableKey, out value) ? value : null;
                    })
                    .Where(delegate(CapturedValue value)
                    {
                        // Skips elements without the parameter, unavailable values, values of a
                        // different kind, and NaN or infinite numbers.
                        return value != null && value.Available && value.Kind == descriptor.ValueKind
                            && (value.Kind != FilterValueKind.Number || (!double.IsNaN(value.Number) && !double.IsInfinity(value.Number)));
                    })
                    .GroupBy(ValueIdentity, ValueComparer(descriptor.ValueKind))
                    .Select(delegate(IGrouping<string, CapturedValue> group) { return group.First(); });
                // Numbers and integers sort numerically. Text and references sort by label using
                // the current culture, ignoring case.
                if (descriptor.ValueKind == FilterValueKind.Number)
                    unique = unique.OrderBy(delegate(CapturedValue value) { return value.Number; });
                else if (descriptor.ValueKind == FilterValueKind.Integer || descriptor.ValueKind == FilterValueKind.YesNo)
                    unique = unique.OrderBy(delegate(CapturedValue value) { return value.Integer; });
                else unique = unique.OrderBy(ValueLabel, StringComparer.CurrentCultureIgnoreCase);
                List<CapturedChoice> choices = unique
                    .Select(delegate(CapturedValue value) { return new CapturedChoice { Value = value, Label = ValueLabel(value) }; })
                    .ToList();
                // Labels that still match (ignoring case) get their identity appended. For
                // example, an empty text and the literal text "(empty)" both read "(empty)", so
                // they become `(empty) [text: ""]` and `(empty) [text: "(empty)"]`. Numbers get an
                // "internal: " prefix inside the brackets.
                foreach (IGrouping<string, CapturedChoice> duplicateText in choices
                    .GroupBy(delegate(CapturedChoice item) { return item.Label; }, StringComparer.CurrentCultureIgnoreCase)
                    .Where(delegate(IGrouping<string, CapturedChoice> group) { return group.Count() > 1; }))
                {
                    foreach (CapturedChoice duplicate in duplicateText)
                        duplicate.Label += " [" + (descriptor.ValueKind == FilterValueKind.Number ? "internal: " : string.Empty) +
                            (descriptor.ValueKind == FilterValueKind.Text ? "text: \"" + ValueIdentity(duplicate.Value) + "\"" : ValueIdentity(duplicate.Value)) + "]";
                }
                foreach (CapturedChoice choice in choices)
                    choiceValue.Items.Add(choice);
            }
            if (choiceValue.Items.Count > 0) choiceValue.SelectedIndex = 0;
            RefreshValueEditor();
        }

        /// <summary>
        /// Text identities compare with the current culture ignoring case. All other kinds compare
        /// ordinally on their invariant string form.
        /// </summary>
        private static StringComparer ValueComparer(FilterValueKind kind)
        {
            return kind == FilterValueKind.Text ? StringComparer.CurrentCultureIgnoreCase : StringComparer.Ordinal;
        }

        /// <summary>
        /// Culture-independent key for a captured value. Numbers use round-trip "R" formatting, so
        /// values that differ in any bit stay distinct. Integers and yes/no use the invariant
        /// integer. Other kinds use the reference or the text, with null treated as empty.
        /// </summary>
        private static string ValueIdentity(CapturedValue value)
        {
            if (value.Kind == FilterValueKind.Number) return value.Number.ToString("R", CultureInfo.InvariantCulture);
            if (value.Kind == FilterValueKind.Integer || value.Kind == FilterValueKind.YesNo) return value.Integer.ToString(CultureInfo.InvariantCulture);
            return value.Kind == FilterValueKind.Reference ? value.StableReference ?? string.Empty : value.Text ?? string.Empty;
        }

        /// <summary>
        /// Display text for a choice. Text shows "(empty)" when blank. Other kinds prefer the
        /// captured display string, then "Yes"/"No" for yes/no, then 17 significant digits for
        /// numbers, and finally the identity.
        /// </summary>
        private static string ValueLabel(CapturedValue value)
        {
            if (value.Kind == FilterValueKind.Text) return string.IsNullOrEmpty(value.Text) ? "(empty)" : value.Text;
            if (!string.IsNullOrWhiteSpace(value.DisplayValue)) return value.DisplayValue;
            if (value.Kind == FilterValueKind.YesNo) return value.Integer != 0 ? "Yes" : "No";
            if (value.Kind == FilterValueKind.Number) return value.Number.ToString("G17", CultureInfo.CurrentCulture);
            return ValueIdentity(value);
        }

        /// <summary>
        /// Turns the editor fields into a condition and commits it, replacing `editingCondition`
        /// when editing. Free-text numbers are not parsed here: they go out as a ParseNumber
        /// request and finish in `CompleteParsedCondition`, unless the text is unchanged from the
        /// edited condition.
        /// </summary>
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
                FieldLabel = editingCondition != null && descriptor.StableKey == editingCondition.ParameterKey
                    ? editingCondition.FieldLabel
                    : descriptor.DisplayLabel,
                ValueKind = descriptor.ValueKind,
                Operator = operation.Value,
                NumericToleranceInternal = descriptor.NumericToleranceInternal
            };
            bool noValue = operation.Value == FilterOperator.IsUnavailable || operation.Value == FilterOperator.IsAvailable
                || operation.Value == FilterOperator.IsEmpty || operation.Value == FilterOperator.HasValue;
            if (UsesCapturedValues(operation.Value))
            {
                CapturedChoice selected = choiceValue.SelectedItem as CapturedChoice;
                if (selected == null) return;
                condition.TextOperand = selected.Value.Text;
                condition.NumberOperand = selected.Value.Number;
                condition.IntegerOperand = selected.Value.Integer;
                condition.ReferenceOperand = selected.Value.StableReference;
                // Numbers store the plain value label, so a disambiguating "[internal: …]" suffix
                // from the drop-down does not end up in the condition's text.
                condition.DisplayOperand = selected.Value.Kind == FilterValueKind.Number ? ValueLabel(selected.Value) : selected.Label;
            }
            else if (!noValue && descriptor.ValueKind == FilterValueKind.Number)
            {
                // Remembered here because the parse result returns later through
                // `CompleteParsedCondition`, possibly after the tree selection has changed.
                pendingConditionGroup = SelectedGroup();
                pendingConditionTarget = editingCondition;
                condition.DisplayOperand = firstValue.Text;
                condition.SecondDisplayOperand = secondValue.Text;
                // Reuses the parsed numbers when the parameter and entered text match the edited
                // condition, including the second value for "between". For example, changing only
                // "=" to ">" with "1200" untouched commits immediately with the old
                // `NumberOperand`.
                if (editingCondition != null && editingCondition.ParameterKey == descriptor.StableKey
                    && !string.IsNullOrWhiteSpace(firstValue.Text)
                    && firstValue.Text == editingCondition.DisplayOperand
                    && (operation.Value != FilterOperator.BetweenInclusive
                        || (editingCondition.Operator == FilterOperator.BetweenInclusive
                            && secondValue.Text == editingCondition.SecondDisplayOperand)))
                {
                    // The operand text is unchanged, so keep the previously
                    // parsed values instead of parsing them again.
                    condition.NumberOperand = editingCondition.NumberOperand;
                    condition.SecondNumberOperand = editingCondition.SecondNumberOperand;
                    CompleteParsedCondition(condition, null);
                    return;
                }
                // `Raise` drops this request while `busy` is set, in which case no condition is
                // added.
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
            else if (!noValue && descriptor.ValueKind == FilterValueKind.Integer)
            {
                int parsed;
                // Whole numbers are parsed in the current culture. A failure shows an error and
                // adds nothing.
                if (!int.TryParse(firstValue.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out parsed))
                {
                    CompleteRequest("Enter a whole-number value.", true);
                    return;
                }
                condition.IntegerOperand = parsed;
                condition.DisplayOperand = firstValue.Text;
            }
            else if (!noValue && descriptor.ValueKind == FilterValueKind.Text)
            {
                condition.TextOperand = firstValue.Text ?? string.Empty;
                condition.DisplayOperand = condition.TextOperand;
            }
            // Conditions that need no parsing commit straight into the selected group, replacing
            // the edited condition when there is one.
            CommitCondition(SelectedGroup(), editingCondition, condition);
            UpdateCounts();
        }

        /// <summary>
        /// Appends to the selected group; it never replaces an existing condition.
        /// </summary>
        private void AddConditionToSelectedGroup(FilterCondition condition)
        {
            CommitCondition(SelectedGroup(), null, condition);
        }

        /// <summary>
        /// Inserts `condition` into `group`, or puts it in the same position as `previous`. It
        /// refuses a group no longer under `root`, the `categoryScope` container, or a `previous`
        /// that is no longer a direct child. After an add the group stays selected, ready for the
        /// next condition; after a replace the new condition is selected, so editing continues.
        /// </summary>
        private bool CommitCondition(FilterGroup group, FilterCondition previous, FilterCondition condition)
        {
            if (group == null || !ContainsGroup(root, group) || ReferenceEquals(group, categoryScope))
                return false;
            if (previous == null) group.Children.Add(condition);
            else
            {
                int index = group.Children.IndexOf(previous);
                if (index < 0) return false;
                group.Children[index] = condition;
            }
            RebuildTree(previous == null ? (FilterNode)group : condition);
            return true;
        }

        /// <summary>
        /// Re-evaluates the full expression against the snapshot and writes the three counts. Apply
        /// is enabled only when no request is running, the capture is not stale, and at least one
        /// category is checked.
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
        /// Dispatches a request to the owner. It is ignored while busy or after disposal, and is
        /// stamped with the current snapshot when none was set.
        /// </summary>
        private void Raise(FilterSelectionRequest request)
        {
            if (busy || IsDisposed) return;
            if (request.Snapshot == null) request.Snapshot = Snapshot;
            EventHandler<FilterSelectionRequest> handler = RequestRaised;
            if (handler != null) handler(this, request);
        }

        /// <summary>
        /// Toggles `busy` and enables or disables both editing panels, found by name anywhere in
        /// the control tree. Footer buttons are handled separately by the request methods.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            foreach (string id in new string[] { "categoryPanel", "expressionPanel" })
                foreach (Control child in Controls.Find(id, true))
                    child.Enabled = !value;
        }

        /// <summary>
        /// Applies the input colors and a fixed border to the two list-style controls, after the
        /// shared theme has been applied.
        /// </summary>
        private void ApplyLocalPalette()
        {
            expressionTree.BackColor = ZalnetraUi.InputBackground;
            expressionTree.ForeColor = ZalnetraUi.TextPrimary;
            expressionTree.BorderStyle = BorderStyle.FixedSingle;
            categories.BackColor = ZalnetraUi.InputBackground;
            categories.ForeColor = ZalnetraUi.TextPrimary;
        }

        /// <summary>
        /// Operator drop-down item; `ToString` supplies the text the combo box shows.
        /// </summary>
        private sealed class OperatorChoice
        {
            public FilterOperator Value { get; set; }
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Captured-value drop-down item pairing the value with its possibly disambiguated label;
        /// `ToString` supplies the displayed text.
        /// </summary>
        private sealed class CapturedChoice
        {
            public CapturedValue Value { get; set; }
            public string Label { get; set; }
            public override string ToString() { return Label; }
        }
    }
}
