/*
 * Edits one workset assignment rule: a name, a target workset, a set of checked categories and a
 * tree of filter conditions shown in a TreeView whose node Tags hold FilterNode objects. Tree
 * edits and closing are handled in the form itself. Every other command, such as loading
 * parameters for the checked categories, collecting exact values, picking a reference or saving,
 * is raised through Requested, and the host answers by calling back SetParameters, SetExactValues,
 * SetPickedValue, SetStatus or BuildRule. ReadNode copies the selected node into the right-hand
 * fields, and ReadPredicate builds a condition from them, while a loadingCondition flag keeps
 * change handlers quiet during code-driven fills. BuildRule clones the tree, stamps project
 * identities into it and returns a WorksetRule.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class RuleEditorForm : Form
    {
        readonly TextBox name = new TextBox();
        readonly ComboBox destination = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ZalnetraCheckedListBox categories = new ZalnetraCheckedListBox();
        readonly TreeView tree = new TreeView();
        readonly ComboBox parameter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox valueKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox op = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox join = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox units = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ComboBox exactValues = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox value = new TextBox();
        readonly TextBox tolerance = new TextBox();
        readonly Label status = new Label { Text = "Choose categories, then add native filter conditions or save a category-only rule." };
        /// <summary>
        /// Parallel to the categories list: checked-list index i maps to categoryIds[i], so both
        /// must be filled in the same order.
        /// </summary>
        readonly List<int> categoryIds = new List<int>();
        Button referenceButton;
        /// <summary>
        /// rootNode is the permanent top group and cannot be removed. The original id and enabled
        /// flag are kept so that saving an existing rule reuses them.
        /// </summary>
        readonly TreeNode rootNode; readonly string originalRuleId; readonly bool originalEnabled;
        /// <summary>
        /// Reference chosen for an ElementId condition, set by SetPickedValue. An id of 0 means
        /// nothing is picked, which ReadPredicate turns into ElementValueBound = false.
        /// </summary>
        long pickedValueId; string pickedValueUniqueId; string pickedValueName;
        /// <summary>
        /// Raised with the command name for every command Fire does not handle itself, for example
        /// "Parameters", "ExactValues", "PickValue" and "SaveEditor".
        /// </summary>
        internal event Action<string> Requested;
        /// <summary>
        /// loadingCondition is true while code fills fields, so handlers skip side effects and text
        /// changes are not counted as user edits. valueTouched and toleranceTouched record real
        /// edits, which requiresDoubleReentry demands before a double condition is accepted.
        /// exactValuesLoaded stops repeat requests while the list is current.
        /// </summary>
        bool loadingCondition; bool requiresDoubleReentry; bool valueTouched; bool toleranceTouched; bool exactValuesLoaded;

        internal RuleEditorForm(IList<KeyValuePair<int, string>> categoryOptions,
            IList<KeyValuePair<int, string>> destinations, WorksetRule existing)
        {
            // A new rule (existing null) has no id yet and starts enabled.
            originalRuleId = existing == null ? null : existing.RuleId;
            originalEnabled = existing == null || existing.Enabled;
            MinimumSize = new Size(1020, 720);
            ClientSize = new Size(1240, 860);
            ZalnetraUi.ConfigureToolForm(this, "Workset Control Rule Editor | 0.1.4");
            // Categories are sorted by display name, case-insensitively in the current culture,
            // and ids are added in the same pass so the list index and the categoryIds index line
            // up.
            foreach (var category in categoryOptions.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase))
            {
                categoryIds.Add(category.Key); categories.Items.Add(category.Value);
            }
            foreach (var item in destinations)
                destination.Items.Add(new TargetOption(item.Key, item.Value));
            // The value-type box only mirrors the selected parameter's kind, which
            // ApplyParameterKind sets, so it is disabled. The operator list is refilled for each
            // parameter later.
            valueKind.Items.AddRange(Enum.GetNames(typeof(RuleValueKind))); valueKind.SelectedIndex = 0;
            op.Items.AddRange(Enum.GetNames(typeof(RuleOperator))); op.SelectedIndex = 0;
            // Join index 1 means Any and index 0 means All. Units index 1 means internal units.
            // ReadPredicate and ReadNode rely on these positions.
            join.Items.AddRange(new object[] { "All", "Any" }); join.SelectedIndex = 0;
            units.Items.AddRange(new object[] { "Project display units", "Revit internal units" }); units.SelectedIndex = 0;
            valueKind.Enabled = false;
            rootNode = new TreeNode("ALL conditions") { Tag = new FilterNode { Kind = FilterNodeKind.Group, Join = RuleJoin.All } };
            tree.Nodes.Add(rootNode); tree.SelectedNode = rootNode; tree.HideSelection = false;
            BuildLayout();
            // ItemCheck is raised before the checked state changes, so the parameter request is
            // posted with BeginInvoke to run after the new state applies. Before the window handle
            // exists, as while LoadExisting checks items in the constructor, no request is made.
            categories.ItemCheck += (_, __) => { if (IsHandleCreated) BeginInvoke(new Action(() => Fire("Parameters"))); };
            parameter.SelectedIndexChanged += (_, __) =>
            {
                // A parameter picked by the user drops any reference chosen for the previous one.
                // While ReadNode loads a saved condition, the saved reference is kept.
                if (!loadingCondition) { pickedValueId = 0L; pickedValueUniqueId = null; pickedValueName = null; }
                ClearExactValues();
                ApplyParameterKind();
                // If a double condition is being edited, re-entry is forced when the new parameter
                // is not a double, has a different spec identity, or the saved spec was never
                // bound. With a group selected, any newly chosen double parameter forces re-entry.
                if (!loadingCondition && tree.SelectedNode != null && ((FilterNode)tree.SelectedNode.Tag).Kind == FilterNodeKind.Predicate)
                {
                    PredicateDescriptor p = ((FilterNode)tree.SelectedNode.Tag).Predicate;
                    ParameterChoice choice = SelectedParameter;
                    if (p.ValueKind == RuleValueKind.Double && (choice == null || choice.ValueKind != RuleValueKind.Double ||
                        !p.DoubleSpecBound || p.DoubleSpecIdentity != choice.DoubleSpecIdentity))
                        RequireDoubleReentry();
                }
                else if (!loadingCondition && SelectedParameter != null && SelectedParameter.ValueKind == RuleValueKind.Double)
                    RequireDoubleReentry();
            };
            units.SelectedIndexChanged += (_, __) =>
            {
                if (!loadingCondition && SelectedParameter != null && SelectedParameter.ValueKind == RuleValueKind.Double)
                {
                    // RequireDoubleReentry resets units to index 0, so the user's choice is saved
                    // and put back under loadingCondition, which stops this handler from running
                    // again. Example: choosing internal units (1) clears value and tolerance, and
                    // units returns to 1.
                    int chosenUnits = units.SelectedIndex;
                    RequireDoubleReentry();
                    loadingCondition = true; units.SelectedIndex = chosenUnits; loadingCondition = false;
                }
            };
            // A new operator may start or stop exact-value offering, since only Equals and
            // NotEquals qualify, and any loaded list is dropped.
            op.SelectedIndexChanged += (_, __) => { ClearExactValues(); exactValues.Enabled = CanOfferExactValues(); };
            // Values are requested lazily, on the first drop-down after each clear. The host
            // answers with SetExactValues.
            exactValues.DropDown += (_, __) => { if (!exactValuesLoaded && CanOfferExactValues() && Requested != null) { status.Text = "Collecting exact current-project values in Revit API context."; Requested("ExactValues"); } };
            exactValues.SelectedIndexChanged += (_, __) =>
            {
                // Index 0 is the placeholder entry added by ClearExactValues.
                if (exactValues.SelectedIndex <= 0) return;
                // Exact values count as internal units for doubles. Units is switched before the
                // text is set because the units handler blanks the value box. Setting the text
                // afterwards keeps the picked value, though the tolerance must still be typed.
                if (SelectedParameter != null && SelectedParameter.ValueKind == RuleValueKind.Double) units.SelectedIndex = 1;
                value.Text = Convert.ToString(exactValues.SelectedItem);
            };
            // Only edits made outside loadingCondition count toward the double re-entry check.
            value.TextChanged += (_, __) => { if (!loadingCondition) valueTouched = true; };
            tolerance.TextChanged += (_, __) => { if (!loadingCondition) toleranceTouched = true; };
            tree.AfterSelect += (_, __) => ReadNode();
            // Only a selected group stores the join. With a condition selected, the change is not
            // kept anywhere.
            join.SelectedIndexChanged += (_, __) =>
            {
                TreeNode n = tree.SelectedNode;
                if (n != null && ((FilterNode)n.Tag).Kind == FilterNodeKind.Group)
                { ((FilterNode)n.Tag).Join = join.SelectedIndex == 1 ? RuleJoin.Any : RuleJoin.All; n.Text = join.SelectedIndex == 1 ? "ANY conditions" : "ALL conditions"; }
            };
            // LoadExisting runs after the handlers are wired but before the handle exists, so
            // checking categories here sends no parameter request.
            if (existing != null) LoadExisting(existing);
            ZalnetraUi.ApplyFonts(this);
            PerformLayout();
        }

        /// <summary>
        /// Builds a four-row grid. Name and target sit across the top, categories and the condition
        /// tree are on the left, and condition fields with node buttons are on the right. A note
        /// row follows, then a status and save row.
        /// </summary>
        void BuildLayout()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Padding = new Padding(16), ColumnCount = 2, RowCount = 4, BackColor = ZalnetraUi.PanelBackground };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 }; top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); top.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f)); top.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            Field(top, 0, "Rule name", name); Field(top, 1, "Target workset", destination);
            root.Controls.Add(top, 0, 0); root.SetColumnSpan(top, 2);

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 }; left.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 44f)); left.RowStyles.Add(new RowStyle(SizeType.Percent, 56f));
            left.Controls.Add(new Label { Text = "Categories — check glyph to include", Dock = DockStyle.Fill }, 0, 0);
            categories.Dock = DockStyle.Fill; categories.IntegralHeight = false; left.Controls.Add(categories, 0, 1);
            tree.Dock = DockStyle.Fill; left.Controls.Add(tree, 0, 2);
            root.Controls.Add(left, 0, 1);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f)); right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int r = 0; r < 7; r++) right.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Field(right, 0, "Common parameter", parameter); Field(right, 1, "Value type", valueKind); Field(right, 2, "Operator", op);
            var valueRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            valueRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f)); valueRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            value.Dock = DockStyle.Fill; value.Margin = new Padding(4); exactValues.Dock = DockStyle.Fill; exactValues.Margin = new Padding(4); exactValues.DropDownWidth = 420; valueRow.Controls.Add(value, 0, 0); valueRow.Controls.Add(exactValues, 1, 0);
            Field(right, 3, "Value", valueRow); Field(right, 4, "Double tolerance", tolerance); Field(right, 5, "Double units", units); Field(right, 6, "Selected group", join);
            var ruleActions = Row(Button("Add condition", "AddCondition"), Button("Update", "UpdateCondition"), Button("Add group", "AddGroup"));
            right.Controls.Add(ruleActions, 0, 7); right.SetColumnSpan(ruleActions, 2);
            // ApplyParameterKind enables this only for ElementId parameters with a supported
            // reference domain.
            referenceButton = Button("Choose reference", "PickValue"); referenceButton.Enabled = false;
            var nodeActions = Row(Button("Remove node", "RemoveNode"), referenceButton, new Panel());
            right.Controls.Add(nodeActions, 0, 8); right.SetColumnSpan(nodeActions, 2);
            root.Controls.Add(right, 1, 1);

            var note = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Text = "Double values use project display units and an explicit tolerance; saved values are normalized to Revit internal units." };
            root.Controls.Add(note, 0, 2); root.SetColumnSpan(note, 2);
            status.Dock = DockStyle.Fill; status.AutoEllipsis = true; root.Controls.Add(status, 0, 3);
            var saveActions = Row(Button("Save rule", "SaveEditor"), Button("Close", "CloseEditor"));
            root.Controls.Add(saveActions, 1, 3);
            Controls.Add(root);
            // The root panel is placed by hand below the control named "__zentanorHeader", with a
            // 1-pixel inset on the sides and bottom. Math.Max keeps the width and height from
            // going negative when the form is very small. Without that header the panel keeps its
            // current bounds.
            Layout += (_, __) => { Control header = Controls["__zentanorHeader"]; if (header != null) root.Bounds = new Rectangle(1, header.Bottom, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - header.Bottom - 1)); };
        }

        /// <summary>
        /// Each button sends its command string to Fire, so the caption and the command it runs are
        /// independent.
        /// </summary>
        Button Button(string caption, string command)
        {
            var b = new Button { Text = caption, Dock = DockStyle.Fill, Margin = new Padding(4) };
            b.Click += (_, __) => Fire(command); return b;
        }
        /// <summary>
        /// If there are no Requested subscribers, forwarded commands do nothing. Exceptions from
        /// either path, including the validation errors ReadPredicate throws, become the status
        /// text instead of leaving the click handler.
        /// </summary>
        void Fire(string command)
        {
            try
            {
                if (command == "AddCondition") AddCondition();
                else if (command == "UpdateCondition") UpdateCondition();
                else if (command == "AddGroup") AddGroup();
                else if (command == "RemoveNode") RemoveNode();
                else if (command == "CloseEditor") Close();
                else if (Requested != null) Requested(command);
            }
            catch (Exception exception) { status.Text = exception.Message; }
        }
        /// <summary>
        /// Puts a caption label in column 0 and the control in column 1 of the given row.
        /// </summary>
        static void Field(TableLayoutPanel layout, int row, string caption, Control control)
        {
            layout.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill; control.Margin = new Padding(4); layout.Controls.Add(control, 1, row);
        }
        /// <summary>
        /// Splits one row into equal percent columns, so three controls get 33.3% each. The empty
        /// Panel in the node action row only fills the third cell.
        /// </summary>
        static TableLayoutPanel Row(params Control[] controls)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = controls.Length, RowCount = 1 };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            foreach (Control control in controls) { layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / controls.Length)); layout.Controls.Add(control); }
            return layout;
        }

        /// <summary>
        /// Maps checked list positions back to category ids through categoryIds.
        /// </summary>
        internal IList<int> CheckedCategories() { return categories.CheckedIndices.Cast<int>().Select(i => categoryIds[i]).ToList(); }
        /// <summary>
        /// Replaces the parameter list after a "Parameters" request. Selecting index 0 runs the
        /// parameter handler, and if a condition is selected, ReadNode then rebinds its saved
        /// parameter in the new list.
        /// </summary>
        internal void SetParameters(IList<ParameterChoice> choices)
        {
            ClearExactValues();
            parameter.Items.Clear();
            foreach (var choice in choices) parameter.Items.Add(choice);
            if (parameter.Items.Count > 0) parameter.SelectedIndex = 0;
            if (tree.SelectedNode != null && ((FilterNode)tree.SelectedNode.Tag).Kind == FilterNodeKind.Predicate) ReadNode();
            status.Text = choices.Count + " common native-filter parameters available for selected categories.";
        }

        /// <summary>
        /// Reconfigures the fields for the selected parameter. Operators are limited to those
        /// ParameterCatalog.OperatorAllowed accepts, and the first is selected. ElementId values
        /// cannot be typed because they come from the reference picker. Tolerance and units apply
        /// only to doubles.
        /// </summary>
        void ApplyParameterKind()
        {
            var choice = parameter.SelectedItem as ParameterChoice; if (choice == null) return;
            valueKind.SelectedItem = choice.ValueKind.ToString();
            op.Items.Clear();
            foreach (RuleOperator candidate in Enum.GetValues(typeof(RuleOperator)))
                if (ParameterCatalog.OperatorAllowed(choice, candidate)) op.Items.Add(candidate.ToString());
            if (op.Items.Count > 0) op.SelectedIndex = 0;
            value.ReadOnly = choice.ValueKind == RuleValueKind.ElementId;
            referenceButton.Enabled = choice.ValueKind == RuleValueKind.ElementId && choice.ReferenceDomain != ReferenceValueDomain.Unsupported && choice.ReferenceDomain != ReferenceValueDomain.None;
            tolerance.Enabled = units.Enabled = choice.ValueKind == RuleValueKind.Double;
            exactValues.Enabled = CanOfferExactValues();
            status.Text = choice.ValueKind == RuleValueKind.ElementId
                ? "Reference domain: " + choice.ReferenceDomain + ". Use Choose reference value. Unknown native sentinels are unsupported."
                : "Native storage: " + choice.ValueKind + ".";
        }

        internal ParameterChoice SelectedParameter { get { return parameter.SelectedItem as ParameterChoice; } }
        /// <summary>
        /// The operator box holds enum names, so the selection is compared by name. ElementId
        /// parameters never get exact values.
        /// </summary>
        internal bool CanOfferExactValues()
        {
            ParameterChoice choice = SelectedParameter;
            return choice != null && choice.ValueKind != RuleValueKind.ElementId &&
                (Convert.ToString(op.SelectedItem) == RuleOperator.Equals.ToString() ||
                 Convert.ToString(op.SelectedItem) == RuleOperator.NotEquals.ToString());
        }
        /// <summary>
        /// Closes an open drop-down before clearing, so the next opening asks for fresh values.
        /// </summary>
        internal void InvalidateExactValues()
        {
            exactValues.DroppedDown = false;
            ClearExactValues();
        }
        /// <summary>
        /// Leaves only the placeholder at index 0 and marks the list not loaded, so the next
        /// drop-down asks the host again.
        /// </summary>
        void ClearExactValues()
        {
            exactValuesLoaded = false;
            exactValues.Items.Clear();
            exactValues.Items.Add("Exact values");
            exactValues.SelectedIndex = 0;
        }
        /// <summary>
        /// Adds values after the placeholder. The list opens only if there are values and offering
        /// is still allowed, since the operator or parameter may have changed while the host
        /// collected them.
        /// </summary>
        internal void SetExactValues(IList<string> choices, bool truncated)
        {
            ClearExactValues();
            exactValuesLoaded = true;
            foreach (string choice in choices) exactValues.Items.Add(choice);
            exactValues.Enabled = CanOfferExactValues();
            status.Text = choices.Count + " exact current-project values" + (truncated ? " (first 5000; type another exact value directly)." : ".");
            if (choices.Count > 0 && exactValues.Enabled) exactValues.DroppedDown = true;
        }
        internal void SetStatus(string text) { status.Text = text; }
        /// <summary>
        /// Stores the reference for the next ReadPredicate and shows its display name in the
        /// read-only value box.
        /// </summary>
        internal void SetPickedValue(long id, string uniqueId, string display)
        { pickedValueId = id; pickedValueUniqueId = uniqueId; pickedValueName = display; value.Text = display; status.Text = "Element value selected: " + display; }
        internal string OriginalRuleId { get { return originalRuleId; } }

        /// <summary>
        /// A condition never nests under another condition: with a condition selected, the new one
        /// goes into that condition's group, and with nothing selected it goes under the root.
        /// ReadPredicate may throw, and Fire shows the message.
        /// </summary>
        void AddCondition()
        {
            TreeNode parent = tree.SelectedNode ?? rootNode;
            if (((FilterNode)parent.Tag).Kind == FilterNodeKind.Predicate) parent = parent.Parent;
            PredicateDescriptor predicate = ReadPredicate();
            TreeNode child = new TreeNode(ConditionText(predicate)) { Tag = new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = predicate } };
            parent.Nodes.Add(child); parent.Expand(); tree.SelectedNode = child;
        }
        /// <summary>
        /// Replaces the selected node's FilterNode with one built from the fields, keeping its
        /// place in the tree.
        /// </summary>
        void UpdateCondition()
        {
            if (tree.SelectedNode == null || ((FilterNode)tree.SelectedNode.Tag).Kind != FilterNodeKind.Predicate)
            { status.Text = "Select a condition to update."; return; }
            PredicateDescriptor predicate = ReadPredicate();
            tree.SelectedNode.Tag = new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = predicate };
            tree.SelectedNode.Text = ConditionText(predicate);
        }
        /// <summary>
        /// A parameter must be chosen. A double needs a non-blank value and tolerance, and after a
        /// spec or unit reset both must have been typed again. Non-double values are marked
        /// internal, and a double only when units index 1 is chosen. The project identity stays
        /// null until StampProject. An ElementId condition is bound only when a reference id above
        /// 0 is picked.
        /// </summary>
        PredicateDescriptor ReadPredicate()
        {
            ParameterChoice choice = parameter.SelectedItem as ParameterChoice;
            if (choice == null) throw new InvalidOperationException("Select a parameter common to the checked categories.");
            var kind = choice.ValueKind;
            if (kind == RuleValueKind.Double && (string.IsNullOrWhiteSpace(value.Text) || string.IsNullOrWhiteSpace(tolerance.Text) ||
                (requiresDoubleReentry && (!valueTouched || !toleranceTouched))))
                throw new InvalidOperationException("Re-enter both double value and tolerance for this parameter spec.");
            // The box holds enum names, so the selected name is parsed back to RuleOperator.
            var op2 = (RuleOperator)Enum.Parse(typeof(RuleOperator), Convert.ToString(op.SelectedItem));
            return new PredicateDescriptor { IdentityKind = choice.IdentityKind, BuiltInParameter = choice.BuiltInName, SharedParameterGuid = choice.SharedGuid,
                ProjectParameterId = choice.IdentityKind == ParameterIdentityKind.ProjectParameter ? choice.Id : 0L, ProjectParameterUniqueId = choice.ProjectUniqueId,
                ProjectParameterName = choice.ProjectName, ProjectParameterProjectIdentity = null, ParameterBound = true,
                Operator = op2, ValueKind = kind, Value = value.Text, Tolerance = tolerance.Text,
                ValueIsInternal = kind != RuleValueKind.Double || units.SelectedIndex == 1,
                DoubleSpecIdentity = kind == RuleValueKind.Double ? choice.DoubleSpecIdentity : null,
                DoubleSpecBound = kind == RuleValueKind.Double && !string.IsNullOrWhiteSpace(choice.DoubleSpecIdentity),
                ElementValueId = pickedValueId, ElementValueUniqueId = pickedValueUniqueId,
                ElementValueBound = kind != RuleValueKind.ElementId || pickedValueId > 0L };
        }
        /// <summary>
        /// Labels a condition with the first non-null of built-in name, project parameter name and
        /// shared GUID, followed by the operator and the value text.
        /// </summary>
        static string ConditionText(PredicateDescriptor p) { return (p.BuiltInParameter ?? p.ProjectParameterName ?? p.SharedParameterGuid) + " " + p.Operator + " " + p.Value; }
        /// <summary>
        /// Groups are placed the same way as conditions, and each new group starts as ALL.
        /// </summary>
        void AddGroup()
        {
            TreeNode parent = tree.SelectedNode ?? rootNode;
            if (((FilterNode)parent.Tag).Kind == FilterNodeKind.Predicate) parent = parent.Parent;
            TreeNode group = new TreeNode("ALL conditions") { Tag = new FilterNode { Kind = FilterNodeKind.Group, Join = RuleJoin.All } };
            parent.Nodes.Add(group); parent.Expand(); tree.SelectedNode = group;
        }
        /// <summary>
        /// Removing a node removes its subtree too. Selecting the parent afterwards reloads the
        /// fields through ReadNode.
        /// </summary>
        void RemoveNode()
        {
            if (tree.SelectedNode == null || tree.SelectedNode == rootNode) { status.Text = "Root group cannot be removed."; return; }
            TreeNode parent = tree.SelectedNode.Parent; tree.SelectedNode.Remove(); tree.SelectedNode = parent;
        }
        /// <summary>
        /// For a group, only the join is shown and all condition state is reset. For a condition,
        /// fields are filled under loadingCondition so nothing counts as user input and the saved
        /// reference is kept.
        /// </summary>
        void ReadNode()
        {
            if (tree.SelectedNode == null) return;
            FilterNode node = (FilterNode)tree.SelectedNode.Tag;
            if (node.Kind == FilterNodeKind.Group) { ClearExactValues(); join.SelectedIndex = node.Join == RuleJoin.Any ? 1 : 0; loadingCondition = true; value.Text = ""; tolerance.Text = ""; units.SelectedIndex = 0; loadingCondition = false; requiresDoubleReentry = false; valueTouched = toleranceTouched = false; pickedValueId = 0L; pickedValueUniqueId = null; pickedValueName = null; return; }
            PredicateDescriptor p = node.Predicate;
            loadingCondition = true; value.Text = p.Value; tolerance.Text = p.Tolerance ?? ""; units.SelectedIndex = p.ValueIsInternal ? 1 : 0;
            pickedValueId = p.ElementValueId; pickedValueUniqueId = p.ElementValueUniqueId;
            // Finds the entry with the same identity kind and a matching key for that kind:
            // built-in name, shared GUID or project parameter unique id. If nothing matches, the
            // previous parameter stays selected.
            for (int i = 0; i < parameter.Items.Count; i++)
            {
                ParameterChoice candidate = (ParameterChoice)parameter.Items[i];
                if (candidate.IdentityKind == p.IdentityKind &&
                    (candidate.BuiltInName == p.BuiltInParameter && p.IdentityKind == ParameterIdentityKind.BuiltIn ||
                     candidate.SharedGuid == p.SharedParameterGuid && p.IdentityKind == ParameterIdentityKind.SharedGuid ||
                     candidate.ProjectUniqueId == p.ProjectParameterUniqueId && p.IdentityKind == ParameterIdentityKind.ProjectParameter))
                { parameter.SelectedIndex = i; break; }
            }
            if (parameter.SelectedItem != null)
            {
                // Selecting the parameter rebuilt the operator list, so the saved operator is
                // restored only if it is still allowed.
                if (op.Items.Contains(p.Operator.ToString())) op.SelectedItem = p.Operator.ToString();
                ParameterChoice choice = (ParameterChoice)parameter.SelectedItem;
                if (choice.ValueKind != p.ValueKind)
                    status.Text = "Saved condition kind differs from native storage. Update it explicitly before saving.";
            }
            // Example: a condition saved with spec identity A, opened while the matching parameter
            // has spec B, comes back with blank value and tolerance, and ReadPredicate rejects it
            // until both are retyped.
            requiresDoubleReentry = p.ValueKind == RuleValueKind.Double &&
                (!p.DoubleSpecBound || SelectedParameter == null || p.DoubleSpecIdentity != SelectedParameter.DoubleSpecIdentity);
            if (requiresDoubleReentry)
            {
                value.Text = ""; tolerance.Text = ""; units.SelectedIndex = 0;
                status.Text = "Double spec is unbound or changed. Re-enter value and tolerance in the current project.";
            }
            // Touched flags are reset last, so only edits made after loading count.
            valueTouched = toleranceTouched = false;
            loadingCondition = false;
        }
        /// <summary>
        /// loadingCondition keeps the blanking from counting as user input, and units return to
        /// display units.
        /// </summary>
        void RequireDoubleReentry()
        {
            loadingCondition = true; value.Text = ""; tolerance.Text = ""; units.SelectedIndex = 0; loadingCondition = false;
            valueTouched = toleranceTouched = false; requiresDoubleReentry = true;
            status.Text = "Double spec or unit interpretation changed. Re-enter value and tolerance.";
        }
        /// <summary>
        /// Rebuilds the model from the TreeView, taking children from the UI nodes rather than any
        /// stored Children. A node that is not a predicate becomes a group. Predicate objects are
        /// reused, not copied.
        /// </summary>
        static FilterNode CloneTree(TreeNode ui)
        {
            FilterNode src = (FilterNode)ui.Tag;
            if (src.Kind != FilterNodeKind.Predicate) return new FilterNode { Kind = FilterNodeKind.Group, Join = src.Join, Children = ui.Nodes.Cast<TreeNode>().Select(CloneTree).ToArray() };
            return new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = src.Predicate };
        }
        /// <summary>
        /// Name, at least one category and a target are required. An empty root gives a null
        /// FilterRoot, which is a category-only rule. Conditions travel in FilterRoot with
        /// Predicates left empty, and the root join is copied to Join. A new rule gets a GUID in
        /// "N" form: 32 hex digits without hyphens.
        /// </summary>
        internal WorksetRule BuildRule(string projectIdentity)
        {
            IList<int> cat = CheckedCategories();
            if (cat.Count == 0 || string.IsNullOrWhiteSpace(name.Text) || destination.SelectedItem == null) throw new InvalidOperationException("Rule name, categories and target workset are required.");
            var target = (TargetOption)destination.SelectedItem;
            FilterNode tree = rootNode.Nodes.Count == 0 ? null : CloneTree(rootNode);
            if (tree != null) StampProject(tree, projectIdentity);
            return new WorksetRule { RuleId = originalRuleId ?? Guid.NewGuid().ToString("N"), Name = name.Text.Trim(), Enabled = originalEnabled,
                CategoryIds = cat.ToArray(), FilterRoot = tree, Predicates = new PredicateDescriptor[0],
                Join = ((FilterNode)rootNode.Tag).Join, TargetWorksetId = target.Id, TargetWorksetName = target.Name, DestinationBound = true };
        }
        /// <summary>
        /// Walks the tree and fills in a blank project identity on project-parameter conditions and
        /// on bound reference conditions. Identities that are already set are not overwritten. Null
        /// Children are treated as empty.
        /// </summary>
        static void StampProject(FilterNode node, string projectIdentity)
        {
            if (node.Kind == FilterNodeKind.Predicate)
            {
                PredicateDescriptor p = node.Predicate;
                if (p.IdentityKind == ParameterIdentityKind.ProjectParameter && p.ParameterBound && string.IsNullOrWhiteSpace(p.ProjectParameterProjectIdentity))
                    p.ProjectParameterProjectIdentity = projectIdentity;
                if (p.ValueKind == RuleValueKind.ElementId && p.ElementValueBound && string.IsNullOrWhiteSpace(p.ElementValueProjectIdentity))
                    p.ElementValueProjectIdentity = projectIdentity;
            }
            foreach (FilterNode child in node.Children ?? new FilterNode[0]) StampProject(child, projectIdentity);
        }
        /// <summary>
        /// Checks the rule's categories and selects its target by id, with the last match winning.
        /// Conditions are loaded under the existing rootNode. A rule with no FilterRoot but a flat
        /// Predicates list is shown as one group of those conditions, using the rule's Join.
        /// </summary>
        void LoadExisting(WorksetRule rule)
        {
            name.Text = rule.Name;
            for (int i = 0; i < categoryIds.Count; i++) if (rule.CategoryIds.Contains(categoryIds[i])) categories.SetItemChecked(i, true);
            for (int i = 0; i < destination.Items.Count; i++) if (((TargetOption)destination.Items[i]).Id == rule.TargetWorksetId) destination.SelectedIndex = i;
            FilterNode root = rule.FilterRoot;
            if (root == null && rule.Predicates != null && rule.Predicates.Length > 0)
                root = new FilterNode { Kind = FilterNodeKind.Group, Join = rule.Join, Children = rule.Predicates.Select(p => new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = p }).ToArray() };
            if (root != null)
            {
                ((FilterNode)rootNode.Tag).Join = root.Join; rootNode.Text = root.Join == RuleJoin.Any ? "ANY conditions" : "ALL conditions";
                foreach (FilterNode child in root.Children ?? new FilterNode[0]) rootNode.Nodes.Add(LoadNode(child));
                rootNode.Expand();
            }
        }
        /// <summary>
        /// Copies each predicate, so that later stamping by StampProject changes these copies
        /// rather than the objects in the rule that was passed in.
        /// </summary>
        static TreeNode LoadNode(FilterNode node)
        {
            var copy = new FilterNode { Kind = node.Kind, Join = node.Join, Predicate = node.Predicate == null ? null : CopyPredicate(node.Predicate) };
            TreeNode result = new TreeNode(node.Kind == FilterNodeKind.Group ? (node.Join == RuleJoin.Any ? "ANY conditions" : "ALL conditions") : ConditionText(copy.Predicate)) { Tag = copy };
            foreach (FilterNode child in node.Children ?? new FilterNode[0]) result.Nodes.Add(LoadNode(child));
            return result;
        }
        static PredicateDescriptor CopyPredicate(PredicateDescriptor p)
        {
            return new PredicateDescriptor { IdentityKind = p.IdentityKind, BuiltInParameter = p.BuiltInParameter, SharedParameterGuid = p.SharedParameterGuid,
                ProjectParameterId = p.ProjectParameterId, ProjectParameterUniqueId = p.ProjectParameterUniqueId, ProjectParameterName = p.ProjectParameterName,
                ProjectParameterProjectIdentity = p.ProjectParameterProjectIdentity, ParameterBound = p.ParameterBound,
                Operator = p.Operator, ValueKind = p.ValueKind, Value = p.Value, Tolerance = p.Tolerance, ValueIsInternal = p.ValueIsInternal,
                DoubleSpecIdentity = p.DoubleSpecIdentity, DoubleSpecBound = p.DoubleSpecBound,
                ElementValueId = p.ElementValueId, ElementValueUniqueId = p.ElementValueUniqueId, ElementValueProjectIdentity = p.ElementValueProjectIdentity,
                ElementValueBound = p.ElementValueBound };
        }
        /// <summary>
        /// Destination combo item. ToString supplies the text the combo shows.
        /// </summary>
        sealed class TargetOption { internal readonly int Id; internal readonly string Name;
            internal TargetOption(int id, string name) { Id = id; Name = name; } public override string ToString() { return Name; } }
    }
}
