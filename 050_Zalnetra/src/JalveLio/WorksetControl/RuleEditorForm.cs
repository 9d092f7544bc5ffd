/*
 * Provides the dialog for editing one workset rule: its name, target workset, checked categories
 * and a tree of filter conditions joined by ALL or ANY groups. Each tree node keeps a FilterNode
 * in its Tag. ReadNode copies the selected node into the editing controls, and ReadPredicate turns
 * those controls back into a PredicateDescriptor. Work that needs the model, such as listing
 * parameters, exact values or reference picks, and saving, goes out through the Requested event.
 * Results come back through SetParameters, SetExactValues, SetPickedValue and SetStatus. BuildRule
 * then rebuilds the tree as fresh FilterNodes and stamps the project identity onto
 * project-parameter and element-reference conditions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class RuleEditorForm : Form
    {
        private const string AllConditionsText = "ALL conditions";
        private const string AnyConditionsText = "ANY conditions";

        /// <summary>
        /// Created in BuildLayout and enabled only by ApplyParameterKind, when the chosen parameter
        /// stores an ElementId with a supported reference domain.
        /// </summary>
        private Button referenceButton;
        /// <summary>
        /// Root group of the condition tree. It cannot be removed, and its Join becomes the saved
        /// rule's top-level Join.
        /// </summary>
        private readonly TreeNode rootNode;
        /// <summary>
        /// Null for a new rule. When editing, BuildRule reuses it so the saved rule keeps its
        /// identity.
        /// </summary>
        private readonly string originalRuleId;
        /// <summary>
        /// True for a new rule, so new rules start enabled. An edited rule keeps its enabled state.
        /// </summary>
        private readonly bool originalEnabled;
        /// <summary>
        /// Zero means no reference element is picked. ReadPredicate marks an ElementId value as
        /// bound only when this is above zero.
        /// </summary>
        private long pickedValueId;
        private string pickedValueUniqueId;
        private string pickedValueName;
        /// <summary>
        /// Set while code fills controls itself. Change handlers check it, so loading a condition
        /// neither clears picked references, demands re-entry nor counts as a user edit.
        /// </summary>
        private bool loadingCondition;
        /// <summary>
        /// Set when a double condition's spec or units no longer match. ReadPredicate then accepts
        /// a double only after both value and tolerance have been typed again since the reset.
        /// </summary>
        private bool requiresDoubleReentry;
        private bool valueTouched;
        private bool toleranceTouched;
        /// <summary>
        /// Tells the exact-value drop-down whether the current list is already filled.
        /// ClearExactValues resets it, so the next drop-down asks the host again.
        /// </summary>
        private bool exactValuesLoaded;

        /// <summary>
        /// Carries command names to the host, such as "Parameters", "ExactValues", "PickValue" and
        /// "SaveEditor", along with any button command the form does not handle itself.
        /// </summary>
        internal event Action<string> Requested;

        private readonly TextBox name = new TextBox();
        private readonly ComboBox destination = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ZalnetraCheckedListBox categories = new ZalnetraCheckedListBox();
        private readonly TreeView tree = new TreeView();
        private readonly ComboBox parameter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox valueKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox op = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox join = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox units = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox exactValues = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox value = new TextBox();
        private readonly TextBox tolerance = new TextBox();
        private readonly Label status = new Label { Text = "Choose categories, then add native filter conditions or save a category-only rule." };
        /// <summary>
        /// Runs parallel to the categories list. Index i in the list box holds the name whose
        /// category id is categoryIds[i], so both must be filled and read in the same order.
        /// </summary>
        private readonly List<int> categoryIds = new List<int>();

        internal RuleEditorForm(IList<KeyValuePair<int, string>> categoryOptions, IList<KeyValuePair<int, string>> destinations, WorksetRule existing)
        {
            originalRuleId = existing == null ? null : existing.RuleId;
            originalEnabled = existing == null || existing.Enabled;
            MinimumSize = new Size(1020, 720);
            ClientSize = new Size(1240, 860);
            ZalnetraUi.ConfigureToolForm(this, "Workset Control Rule Editor | 0.1.4");

            // Categories are sorted by display name, ignoring case, and the id list is filled in
            // that same order. Example: (5,"Walls") and (2,"Doors") give Doors at index 0 and
            // Walls at index 1, so categoryIds is [2, 5].
            foreach (var category in categoryOptions.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase))
            {
                categoryIds.Add(category.Key);
                categories.Items.Add(category.Value);
            }
            foreach (var target in destinations)
            {
                destination.Items.Add(new TargetOption(target.Key, target.Value));
            }

            valueKind.Items.AddRange(Enum.GetNames(typeof(RuleValueKind)));
            valueKind.SelectedIndex = 0;
            op.Items.AddRange(Enum.GetNames(typeof(RuleOperator)));
            op.SelectedIndex = 0;
            join.Items.AddRange(new object[] { "All", "Any" });
            join.SelectedIndex = 0;
            units.Items.AddRange(new object[] { "Project display units", "Revit internal units" });
            units.SelectedIndex = 0;
            // The value type only displays the chosen parameter's storage. ApplyParameterKind sets
            // it, and the user cannot change it.
            valueKind.Enabled = false;

            // Every TreeNode in this tree must carry a FilterNode Tag, because the handlers and
            // helpers below cast Tag without checking.
            rootNode = new TreeNode(AllConditionsText) { Tag = new FilterNode { Kind = FilterNodeKind.Group, Join = RuleJoin.All } };
            tree.Nodes.Add(rootNode);
            tree.SelectedNode = rootNode;
            tree.HideSelection = false;
            BuildLayout();

            // The check change is deferred with BeginInvoke, so the parameter request runs after
            // the click completes and CheckedCategories sees the new state. Before the handle
            // exists, as when LoadExisting checks items in the constructor, no request is sent.
            categories.ItemCheck += (sender, e) =>
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() => Fire("Parameters")));
                }
            };
            parameter.SelectedIndexChanged += (sender, e) =>
            {
                // A user's parameter change drops any picked reference element. While a condition
                // is loading, the loaded pick is kept.
                if (!loadingCondition)
                {
                    pickedValueId = 0L;
                    pickedValueUniqueId = null;
                }
                ClearExactValues();
                ApplyParameterKind();
                // With a condition selected, a double value needs re-entry only when the new
                // parameter is not a double or its spec identity differs from the saved one. With
                // a group selected, any double parameter needs fresh input.
                if (!loadingCondition && tree.SelectedNode != null && ((FilterNode)tree.SelectedNode.Tag).Kind == FilterNodeKind.Predicate)
                {
                    PredicateDescriptor saved = ((FilterNode)tree.SelectedNode.Tag).Predicate;
                    ParameterChoice selected = SelectedParameter;
                    if (saved.ValueKind == RuleValueKind.Double && (selected == null || selected.ValueKind != RuleValueKind.Double || !saved.DoubleSpecBound || saved.DoubleSpecIdentity != selected.DoubleSpecIdentity))
                    {
                        RequireDoubleReentry();
                    }
                }
                else if (!loadingCondition && SelectedParameter != null && SelectedParameter.ValueKind == RuleValueKind.Double)
                {
                    RequireDoubleReentry();
                }
            };
            units.SelectedIndexChanged += (sender, e) =>
            {
                // Changing units for a double clears value and tolerance. RequireDoubleReentry
                // resets units to index 0, so the user's choice is saved first and then put back
                // with loadingCondition set, which keeps this handler from running again.
                if (!loadingCondition && SelectedParameter != null && SelectedParameter.ValueKind == RuleValueKind.Double)
                {
                    int chosenUnits = units.SelectedIndex;
                    RequireDoubleReentry();
                    loadingCondition = true;
                    units.SelectedIndex = chosenUnits;
                    loadingCondition = false;
                }
            };
            // Exact values depend on the operator, so any operator change discards the loaded list
            // and re-checks whether the list may be offered at all.
            op.SelectedIndexChanged += (sender, e) =>
            {
                ClearExactValues();
                exactValues.Enabled = CanOfferExactValues();
            };
            exactValues.DropDown += (sender, e) =>
            {
                // The list is requested at most once until it is cleared. SetExactValues sets
                // exactValuesLoaded, so later drop-downs skip the request.
                if (!exactValuesLoaded && CanOfferExactValues() && Requested != null)
                {
                    status.Text = "Collecting exact current-project values in Revit API context.";
                    Requested("ExactValues");
                }
            };
            exactValues.SelectedIndexChanged += (sender, e) =>
            {
                // Index 0 is the "Exact values" placeholder that ClearExactValues adds, so only
                // real entries are copied into the value box.
                if (exactValues.SelectedIndex <= 0)
                {
                    return;
                }
                // Exact doubles are taken as internal units. If units was at index 0, the switch
                // runs the units handler: value and tolerance are cleared and re-entry is
                // required. The value is then filled and counted as touched, but the tolerance
                // must still be typed.
                if (SelectedParameter != null && SelectedParameter.ValueKind == RuleValueKind.Double)
                {
                    units.SelectedIndex = 1;
                }
                value.Text = Convert.ToString(exactValues.SelectedItem);
            };
            // Only typing by the user counts as a touch. Programmatic fills run under
            // loadingCondition.
            value.TextChanged += (sender, e) =>
            {
                if (!loadingCondition)
                {
                    valueTouched = true;
                }
            };
            tolerance.TextChanged += (sender, e) =>
            {
                if (!loadingCondition)
                {
                    toleranceTouched = true;
                }
            };
            tree.AfterSelect += (sender, e) => ReadNode();
            // Join edits apply only to groups. When a condition is selected the join combo is
            // ignored. ReadNode also sets this combo for groups, which writes back the same join.
            join.SelectedIndexChanged += (sender, e) =>
            {
                TreeNode node = tree.SelectedNode;
                if (node != null && ((FilterNode)node.Tag).Kind == FilterNodeKind.Group)
                {
                    ((FilterNode)node.Tag).Join = join.SelectedIndex == 1 ? RuleJoin.Any : RuleJoin.All;
                    node.Text = join.SelectedIndex == 1 ? AnyConditionsText : AllConditionsText;
                }
            };

            // Existing rules are loaded after the handlers are attached. Because the form has no
            // handle yet, checking categories does not send parameter requests.
            if (existing != null)
            {
                LoadExisting(existing);
            }
            ZalnetraUi.ApplyFonts(this);
            PerformLayout();
        }

        /// <summary>
        /// Builds a four-row grid: header fields, the category and tree column beside the condition
        /// editor, a hint line, and the status line with the save and close buttons. The grid is
        /// placed by hand in the Layout handler rather than docked.
        /// </summary>
        private void BuildLayout()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(16),
                ColumnCount = 2,
                RowCount = 4,
                BackColor = ZalnetraUi.PanelBackground
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 84f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154f));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            Field(header, 0, "Rule name", name);
            Field(header, 1, "Target workset", destination);
            root.Controls.Add(header, 0, 0);
            root.SetColumnSpan(header, 2);

            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 44f));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 56f));
            left.Controls.Add(new Label { Text = "Categories — check glyph to include", Dock = DockStyle.Fill }, 0, 0);
            categories.Dock = DockStyle.Fill;
            categories.IntegralHeight = false;
            left.Controls.Add(categories, 0, 1);
            tree.Dock = DockStyle.Fill;
            left.Controls.Add(tree, 0, 2);
            root.Controls.Add(left, 0, 1);

            // Seven fixed field rows, two button rows and a filler row that absorbs the rest of
            // the height.
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int row = 0; row < 7; row++)
            {
                right.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            }
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Field(right, 0, "Common parameter", parameter);
            Field(right, 1, "Value type", valueKind);
            Field(right, 2, "Operator", op);

            var valueRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            valueRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
            valueRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
            value.Dock = DockStyle.Fill;
            value.Margin = new Padding(4);
            exactValues.Dock = DockStyle.Fill;
            exactValues.Margin = new Padding(4);
            exactValues.DropDownWidth = 420;
            valueRow.Controls.Add(value, 0, 0);
            valueRow.Controls.Add(exactValues, 1, 0);
            Field(right, 3, "Value", valueRow);
            Field(right, 4, "Double tolerance", tolerance);
            Field(right, 5, "Double units", units);
            Field(right, 6, "Selected group", join);

            TableLayoutPanel conditionButtons = Row(Button("Add condition", "AddCondition"), Button("Update", "UpdateCondition"), Button("Add group", "AddGroup"));
            right.Controls.Add(conditionButtons, 0, 7);
            right.SetColumnSpan(conditionButtons, 2);
            referenceButton = Button("Choose reference", "PickValue");
            referenceButton.Enabled = false;
            // The empty Panel fills the third column, so these two buttons line up with the three
            // condition buttons above.
            TableLayoutPanel nodeButtons = Row(Button("Remove node", "RemoveNode"), referenceButton, new Panel());
            right.Controls.Add(nodeButtons, 0, 8);
            right.SetColumnSpan(nodeButtons, 2);
            root.Controls.Add(right, 1, 1);

            var hint = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Text = "Double values use project display units and an explicit tolerance; saved values are normalized to Revit internal units."
            };
            root.Controls.Add(hint, 0, 2);
            root.SetColumnSpan(hint, 2);
            status.Dock = DockStyle.Fill;
            status.AutoEllipsis = true;
            root.Controls.Add(status, 0, 3);
            root.Controls.Add(Row(Button("Save rule", "SaveEditor"), Button("Close", "CloseEditor")), 1, 3);
            Controls.Add(root);

            Layout += (sender, e) =>
            {
                // The form header control comes from ZalnetraUi.ConfigureToolForm; the layout is
                // placed just below it, with a one-pixel margin, and clamped to zero so a very
                // small client area gives no negative size.
                Control formHeader = Controls["__zentanorHeader"];
                if (formHeader != null)
                {
                    root.Bounds = new Rectangle(1, formHeader.Bottom, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - formHeader.Bottom - 1));
                }
            };
        }

        /// <summary>
        /// Each button sends its command string through Fire, which handles editor-local commands
        /// and passes the rest to the host.
        /// </summary>
        private Button Button(string caption, string command)
        {
            var button = new Button { Text = caption, Dock = DockStyle.Fill, Margin = new Padding(4) };
            button.Click += (sender, e) => Fire(command);
            return button;
        }

        /// <summary>
        /// Commands handled by the form are matched first. Any other command goes to Requested, and
        /// nothing happens if the host has not subscribed. Any exception, including the validation
        /// errors from ReadPredicate and BuildRule and errors thrown by the host's handler, is
        /// shown in the status line instead of escaping the click.
        /// </summary>
        private void Fire(string command)
        {
            try
            {
                if (command == "AddCondition")
                {
                    AddCondition();
                }
                else if (command == "UpdateCondition")
                {
                    UpdateCondition();
                }
                else if (command == "AddGroup")
                {
                    AddGroup();
                }
                else if (command == "RemoveNode")
                {
                    RemoveNode();
                }
                else if (command == "CloseEditor")
                {
                    Close();
                }
                else if (Requested != null)
                {
                    Requested(command);
                }
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Places a caption in column 0 and the control, filling the cell with a 4-pixel margin, in
        /// column 1 of the given row.
        /// </summary>
        private static void Field(TableLayoutPanel layout, int row, string caption, Control control)
        {
            layout.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(4);
            layout.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Splits the row into equal percentage columns. Three controls get about 33.3% each.
        /// </summary>
        private static TableLayoutPanel Row(params Control[] controls)
        {
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = controls.Length, RowCount = 1 };
            row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            foreach (Control control in controls)
            {
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / controls.Length));
                row.Controls.Add(control);
            }
            return row;
        }

        /// <summary>
        /// Maps checked list positions back to category ids through the parallel list. With the
        /// example above, checking only "Walls" at index 1 returns [5].
        /// </summary>
        internal IList<int> CheckedCategories()
        {
            return categories.CheckedIndices.Cast<int>().Select(i => categoryIds[i]).ToList();
        }

        /// <summary>
        /// Replaces the parameter list for the current categories. Selecting index 0 runs the
        /// parameter handler, which clears picks and may require double re-entry. If a condition is
        /// selected, ReadNode then matches its saved parameter in the new list.
        /// </summary>
        internal void SetParameters(IList<ParameterChoice> choices)
        {
            ClearExactValues();
            parameter.Items.Clear();
            foreach (ParameterChoice choice in choices)
            {
                parameter.Items.Add(choice);
            }
            if (parameter.Items.Count > 0)
            {
                parameter.SelectedIndex = 0;
            }
            if (tree.SelectedNode != null && ((FilterNode)tree.SelectedNode.Tag).Kind == FilterNodeKind.Predicate)
            {
                ReadNode();
            }
            status.Text = choices.Count + " common native-filter parameters available for selected categories.";
        }

        /// <summary>
        /// Shapes the editor around the chosen parameter's storage type. The operator list keeps
        /// only operators ParameterCatalog allows, and the first one is selected. ElementId values
        /// become read-only because they come from a picked reference. Tolerance and units are
        /// enabled only for doubles.
        /// </summary>
        private void ApplyParameterKind()
        {
            var choice = parameter.SelectedItem as ParameterChoice;
            if (choice == null)
            {
                return;
            }
            valueKind.SelectedItem = choice.ValueKind.ToString();
            op.Items.Clear();
            foreach (RuleOperator candidate in Enum.GetValues(typeof(RuleOperator)))
            {
                if (ParameterCatalog.OperatorAllowed(choice, candidate))
                {
                    op.Items.Add(candidate.ToString());
                }
            }
            if (op.Items.Count > 0)
            {
                op.SelectedIndex = 0;
            }
            value.ReadOnly = choice.ValueKind == RuleValueKind.ElementId;
            referenceButton.Enabled = choice.ValueKind == RuleValueKind.ElementId && choice.ReferenceDomain != ReferenceValueDomain.Unsupported && choice.ReferenceDomain != ReferenceValueDomain.None;
            tolerance.Enabled = units.Enabled = choice.ValueKind == RuleValueKind.Double;
            exactValues.Enabled = CanOfferExactValues();
            status.Text = choice.ValueKind == RuleValueKind.ElementId
                ? "Reference domain: " + choice.ReferenceDomain + ". Use Choose reference value. Unknown native sentinels are unsupported."
                : "Native storage: " + choice.ValueKind + ".";
        }

        internal ParameterChoice SelectedParameter
        {
            get { return parameter.SelectedItem as ParameterChoice; }
        }

        /// <summary>
        /// Exact values are offered only for non-reference parameters under Equals or NotEquals,
        /// since those operators compare against a single stored value.
        /// </summary>
        internal bool CanOfferExactValues()
        {
            ParameterChoice choice = SelectedParameter;
            string selectedOperator = Convert.ToString(op.SelectedItem);
            return choice != null && choice.ValueKind != RuleValueKind.ElementId
                && (selectedOperator == RuleOperator.Equals.ToString() || selectedOperator == RuleOperator.NotEquals.ToString());
        }

        /// <summary>
        /// Closes any open drop-down before emptying it, so a stale list is not left showing.
        /// </summary>
        internal void InvalidateExactValues()
        {
            exactValues.DroppedDown = false;
            ClearExactValues();
        }

        /// <summary>
        /// Keeps the placeholder at index 0. Selecting it runs the selection handler, which returns
        /// early for index 0.
        /// </summary>
        private void ClearExactValues()
        {
            exactValuesLoaded = false;
            exactValues.Items.Clear();
            exactValues.Items.Add("Exact values");
            exactValues.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds the list as the placeholder plus the supplied values and marks it loaded. It
        /// opens automatically only when there are values and the current parameter and operator
        /// still allow exact values.
        /// </summary>
        internal void SetExactValues(IList<string> choices, bool truncated)
        {
            ClearExactValues();
            exactValuesLoaded = true;
            foreach (string choice in choices)
            {
                exactValues.Items.Add(choice);
            }
            exactValues.Enabled = CanOfferExactValues();
            status.Text = choices.Count + " exact current-project values" + (truncated ? " (first 5000; type another exact value directly)." : ".");
            if (choices.Count > 0 && exactValues.Enabled)
            {
                exactValues.DroppedDown = true;
            }
        }

        internal void SetStatus(string text)
        {
            status.Text = text;
        }

        /// <summary>
        /// Setting value.Text here happens outside loadingCondition, so it counts as a value touch.
        /// </summary>
        internal void SetPickedValue(long id, string uniqueId, string display)
        {
            pickedValueId = id;
            pickedValueUniqueId = uniqueId;
            pickedValueName = display;
            value.Text = display;
            status.Text = "Element value selected: " + display;
        }

        internal string OriginalRuleId
        {
            get { return originalRuleId; }
        }

        /// <summary>
        /// Conditions cannot have children. With a condition selected, the new one is added to that
        /// condition's parent group. If ReadPredicate throws, nothing is added. Selecting the new
        /// node runs ReadNode, which reloads the controls from the stored predicate.
        /// </summary>
        private void AddCondition()
        {
            TreeNode parent = tree.SelectedNode ?? rootNode;
            if (((FilterNode)parent.Tag).Kind == FilterNodeKind.Predicate)
            {
                parent = parent.Parent;
            }
            PredicateDescriptor predicate = ReadPredicate();
            var node = new TreeNode(ConditionText(predicate)) { Tag = new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = predicate } };
            parent.Nodes.Add(node);
            parent.Expand();
            tree.SelectedNode = node;
        }

        /// <summary>
        /// The node gets a new FilterNode, not an edit of the old one, and its text is rebuilt from
        /// the new predicate.
        /// </summary>
        private void UpdateCondition()
        {
            if (tree.SelectedNode == null || ((FilterNode)tree.SelectedNode.Tag).Kind != FilterNodeKind.Predicate)
            {
                status.Text = "Select a condition to update.";
                return;
            }
            PredicateDescriptor predicate = ReadPredicate();
            tree.SelectedNode.Tag = new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = predicate };
            tree.SelectedNode.Text = ConditionText(predicate);
        }

        /// <summary>
        /// Builds a predicate from the controls or throws InvalidOperationException, which Fire
        /// shows as status. A double needs a non-blank value and tolerance. Under re-entry, both
        /// must also have been typed since the reset, because &amp;&amp; binds tighter than ||.
        /// With no operator selected, Convert.ToString gives an empty string and Enum.Parse throws.
        /// </summary>
        private PredicateDescriptor ReadPredicate()
        {
            var choice = parameter.SelectedItem as ParameterChoice;
            if (choice == null)
            {
                throw new InvalidOperationException("Select a parameter common to the checked categories.");
            }
            RuleValueKind kind = choice.ValueKind;
            if (kind == RuleValueKind.Double)
            {
                if (string.IsNullOrWhiteSpace(value.Text) || string.IsNullOrWhiteSpace(tolerance.Text) || requiresDoubleReentry && (!valueTouched || !toleranceTouched))
                {
                    throw new InvalidOperationException("Re-enter both double value and tolerance for this parameter spec.");
                }
            }
            var selectedOperator = (RuleOperator)Enum.Parse(typeof(RuleOperator), Convert.ToString(op.SelectedItem));
            // ValueIsInternal is true for every non-double and for doubles in units index 1. A
            // double's spec counts as bound only with a non-blank identity. ElementValueBound is
            // false only for an ElementId without a pick. The project identity stays null until
            // StampProject fills it in BuildRule.
            return new PredicateDescriptor
            {
                IdentityKind = choice.IdentityKind,
                BuiltInParameter = choice.BuiltInName,
                SharedParameterGuid = choice.SharedGuid,
                ProjectParameterId = choice.IdentityKind == ParameterIdentityKind.ProjectParameter ? choice.Id : 0L,
                ProjectParameterUniqueId = choice.ProjectUniqueId,
                ProjectParameterName = choice.ProjectName,
                ProjectParameterProjectIdentity = null,
                ParameterBound = true,
                Operator = selectedOperator,
                ValueKind = kind,
                Value = value.Text,
                Tolerance = tolerance.Text,
                ValueIsInternal = kind != RuleValueKind.Double || units.SelectedIndex == 1,
                DoubleSpecIdentity = kind == RuleValueKind.Double ? choice.DoubleSpecIdentity : null,
                DoubleSpecBound = kind == RuleValueKind.Double && !string.IsNullOrWhiteSpace(choice.DoubleSpecIdentity),
                ElementValueId = pickedValueId,
                ElementValueUniqueId = pickedValueUniqueId,
                ElementValueBound = kind != RuleValueKind.ElementId || pickedValueId > 0L
            };
        }

        /// <summary>
        /// Uses the first non-null of built-in name, project parameter name and shared GUID.
        /// Example: a built-in parameter with Equals and value 10 shows as that name followed by
        /// "Equals 10".
        /// </summary>
        private static string ConditionText(PredicateDescriptor p)
        {
            return (p.BuiltInParameter ?? p.ProjectParameterName ?? p.SharedParameterGuid) + " " + p.Operator + " " + p.Value;
        }

        /// <summary>
        /// New groups start as ALL and follow the same parent rule as AddCondition: a selected
        /// condition redirects to its group.
        /// </summary>
        private void AddGroup()
        {
            TreeNode parent = tree.SelectedNode ?? rootNode;
            if (((FilterNode)parent.Tag).Kind == FilterNodeKind.Predicate)
            {
                parent = parent.Parent;
            }
            var group = new TreeNode(AllConditionsText) { Tag = new FilterNode { Kind = FilterNodeKind.Group, Join = RuleJoin.All } };
            parent.Nodes.Add(group);
            parent.Expand();
            tree.SelectedNode = group;
        }

        /// <summary>
        /// Removes the selected node with its whole subtree, then selects the parent, which runs
        /// ReadNode for that group.
        /// </summary>
        private void RemoveNode()
        {
            if (tree.SelectedNode == null || tree.SelectedNode == rootNode)
            {
                status.Text = "Root group cannot be removed.";
                return;
            }
            TreeNode parent = tree.SelectedNode.Parent;
            tree.SelectedNode.Remove();
            tree.SelectedNode = parent;
        }

        /// <summary>
        /// Group branch: shows the group's join and clears the condition fields under
        /// loadingCondition, so the clearing neither counts as a touch nor runs the double checks.
        /// The re-entry state and picked reference are reset too.
        /// </summary>
        private void ReadNode()
        {
            if (tree.SelectedNode == null)
            {
                return;
            }
            var node = (FilterNode)tree.SelectedNode.Tag;
            if (node.Kind == FilterNodeKind.Group)
            {
                ClearExactValues();
                join.SelectedIndex = node.Join == RuleJoin.Any ? 1 : 0;
                loadingCondition = true;
                value.Text = "";
                tolerance.Text = "";
                units.SelectedIndex = 0;
                pickedValueId = 0L;
                pickedValueUniqueId = null;
                loadingCondition = false;
                requiresDoubleReentry = false;
                valueTouched = toleranceTouched = false;
                return;
            }

            // Condition branch: fills the fields first, then finds the parameter whose identity
            // kind and matching key equal the saved ones. Selecting it runs the parameter handler
            // with loadingCondition set, so the loaded pick is kept and the operator list is
            // rebuilt before the saved operator is restored.
            PredicateDescriptor predicate = node.Predicate;
            loadingCondition = true;
            value.Text = predicate.Value;
            tolerance.Text = predicate.Tolerance ?? "";
            units.SelectedIndex = predicate.ValueIsInternal ? 1 : 0;
            pickedValueId = predicate.ElementValueId;
            pickedValueUniqueId = predicate.ElementValueUniqueId;
            for (int i = 0; i < parameter.Items.Count; i++)
            {
                var candidate = (ParameterChoice)parameter.Items[i];
                if (candidate.IdentityKind == predicate.IdentityKind)
                {
                    if (candidate.BuiltInName == predicate.BuiltInParameter && predicate.IdentityKind == ParameterIdentityKind.BuiltIn
                        || candidate.SharedGuid == predicate.SharedParameterGuid && predicate.IdentityKind == ParameterIdentityKind.SharedGuid
                        || candidate.ProjectUniqueId == predicate.ProjectParameterUniqueId && predicate.IdentityKind == ParameterIdentityKind.ProjectParameter)
                    {
                        parameter.SelectedIndex = i;
                        break;
                    }
                }
            }
            // The saved operator is restored only if the rebuilt list still allows it. Otherwise
            // the first allowed operator stays selected.
            if (parameter.SelectedItem != null)
            {
                if (op.Items.Contains(predicate.Operator.ToString()))
                {
                    op.SelectedItem = predicate.Operator.ToString();
                }
                var selected = (ParameterChoice)parameter.SelectedItem;
                if (selected.ValueKind != predicate.ValueKind)
                {
                    status.Text = "Saved condition kind differs from native storage. Update it explicitly before saving.";
                }
            }
            // Saved double values are trusted only when their spec was bound and still matches the
            // selected parameter. Otherwise the fields are blanked and must be typed again before
            // Update.
            requiresDoubleReentry = predicate.ValueKind == RuleValueKind.Double
                && (!predicate.DoubleSpecBound || SelectedParameter == null || predicate.DoubleSpecIdentity != SelectedParameter.DoubleSpecIdentity);
            if (requiresDoubleReentry)
            {
                value.Text = "";
                tolerance.Text = "";
                units.SelectedIndex = 0;
                status.Text = "Double spec is unbound or changed. Re-enter value and tolerance in the current project.";
            }
            valueTouched = toleranceTouched = false;
            loadingCondition = false;
        }

        /// <summary>
        /// Blanks value and tolerance under loadingCondition, so the reset does not count as user
        /// input. Both touch flags must then be set by real typing.
        /// </summary>
        private void RequireDoubleReentry()
        {
            loadingCondition = true;
            value.Text = "";
            tolerance.Text = "";
            units.SelectedIndex = 0;
            loadingCondition = false;
            valueTouched = toleranceTouched = false;
            requiresDoubleReentry = true;
            status.Text = "Double spec or unit interpretation changed. Re-enter value and tolerance.";
        }

        /// <summary>
        /// Rebuilds the FilterNode structure from the visible tree, so children follow the current
        /// TreeNode order and nesting rather than any Children array on the stored tags.
        /// </summary>
        private static FilterNode CloneTree(TreeNode ui)
        {
            var node = (FilterNode)ui.Tag;
            if (node.Kind != FilterNodeKind.Predicate)
            {
                return new FilterNode
                {
                    Kind = FilterNodeKind.Group,
                    Join = node.Join,
                    Children = ui.Nodes.Cast<TreeNode>().Select(CloneTree).ToArray()
                };
            }
            return new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = node.Predicate };
        }

        /// <summary>
        /// Needs a name, at least one category and a target. With no conditions under the root,
        /// FilterRoot is null and the rule filters by category alone. New rules get a GUID in "N"
        /// format, 32 hex digits without hyphens. The flat Predicates list is left empty, because
        /// conditions now live in FilterRoot.
        /// </summary>
        internal WorksetRule BuildRule(string projectIdentity)
        {
            IList<int> checkedCategories = CheckedCategories();
            if (checkedCategories.Count == 0 || string.IsNullOrWhiteSpace(name.Text) || destination.SelectedItem == null)
            {
                throw new InvalidOperationException("Rule name, categories and target workset are required.");
            }
            var target = (TargetOption)destination.SelectedItem;
            FilterNode filterRoot = rootNode.Nodes.Count == 0 ? null : CloneTree(rootNode);
            if (filterRoot != null)
            {
                StampProject(filterRoot, projectIdentity);
            }
            return new WorksetRule
            {
                RuleId = originalRuleId ?? Guid.NewGuid().ToString("N"),
                Name = name.Text.Trim(),
                Enabled = originalEnabled,
                CategoryIds = checkedCategories.ToArray(),
                FilterRoot = filterRoot,
                Predicates = new PredicateDescriptor[0],
                Join = ((FilterNode)rootNode.Tag).Join,
                TargetWorksetId = target.Id,
                TargetWorksetName = target.Name,
                DestinationBound = true
            };
        }

        /// <summary>
        /// Walks the whole tree and fills a missing project identity on bound project-parameter and
        /// bound element-reference conditions. Identities that are already set are kept. A null
        /// Children array counts as no children.
        /// </summary>
        private static void StampProject(FilterNode node, string projectIdentity)
        {
            if (node.Kind == FilterNodeKind.Predicate)
            {
                PredicateDescriptor predicate = node.Predicate;
                if (predicate.IdentityKind == ParameterIdentityKind.ProjectParameter && predicate.ParameterBound && string.IsNullOrWhiteSpace(predicate.ProjectParameterProjectIdentity))
                {
                    predicate.ProjectParameterProjectIdentity = projectIdentity;
                }
                if (predicate.ValueKind == RuleValueKind.ElementId && predicate.ElementValueBound && string.IsNullOrWhiteSpace(predicate.ElementValueProjectIdentity))
                {
                    predicate.ElementValueProjectIdentity = projectIdentity;
                }
            }
            foreach (FilterNode child in node.Children ?? new FilterNode[0])
            {
                StampProject(child, projectIdentity);
            }
        }

        /// <summary>
        /// Checks categories through the parallel id list. If several targets share the id, the
        /// last one is selected. If none matches, nothing is selected and BuildRule refuses to save
        /// until the user picks one.
        /// </summary>
        private void LoadExisting(WorksetRule rule)
        {
            name.Text = rule.Name;
            for (int i = 0; i < categoryIds.Count; i++)
            {
                if (rule.CategoryIds.Contains(categoryIds[i]))
                {
                    categories.SetItemChecked(i, true);
                }
            }
            for (int i = 0; i < destination.Items.Count; i++)
            {
                if (((TargetOption)destination.Items[i]).Id == rule.TargetWorksetId)
                {
                    destination.SelectedIndex = i;
                }
            }
            // A rule without FilterRoot but with a flat Predicates list is shown as one group
            // using the rule's Join.
            FilterNode filterRoot = rule.FilterRoot;
            if (filterRoot == null && rule.Predicates != null && rule.Predicates.Length > 0)
            {
                filterRoot = new FilterNode
                {
                    Kind = FilterNodeKind.Group,
                    Join = rule.Join,
                    Children = rule.Predicates.Select(p => new FilterNode { Kind = FilterNodeKind.Predicate, Predicate = p }).ToArray()
                };
            }
            // The root keeps its own FilterNode and takes only the join from the loaded root. The
            // loaded children are added beneath it as copies.
            if (filterRoot != null)
            {
                ((FilterNode)rootNode.Tag).Join = filterRoot.Join;
                rootNode.Text = filterRoot.Join == RuleJoin.Any ? AnyConditionsText : AllConditionsText;
                foreach (FilterNode child in filterRoot.Children ?? new FilterNode[0])
                {
                    rootNode.Nodes.Add(LoadNode(child));
                }
                rootNode.Expand();
            }
        }

        /// <summary>
        /// Copies each node and its predicate, so edits in the form do not change the rule passed
        /// in. Child structure is held only in the TreeNode hierarchy, which CloneTree reads back
        /// when saving.
        /// </summary>
        private static TreeNode LoadNode(FilterNode node)
        {
            var copy = new FilterNode
            {
                Kind = node.Kind,
                Join = node.Join,
                Predicate = node.Predicate == null ? null : CopyPredicate(node.Predicate)
            };
            string text = node.Kind == FilterNodeKind.Group
                ? (node.Join == RuleJoin.Any ? AnyConditionsText : AllConditionsText)
                : ConditionText(copy.Predicate);
            var treeNode = new TreeNode(text) { Tag = copy };
            foreach (FilterNode child in node.Children ?? new FilterNode[0])
            {
                treeNode.Nodes.Add(LoadNode(child));
            }
            return treeNode;
        }

        /// <summary>
        /// Field-by-field copy of a predicate, including both project identities and all the bound
        /// flags, so a loaded condition saves unchanged unless it is edited.
        /// </summary>
        private static PredicateDescriptor CopyPredicate(PredicateDescriptor p)
        {
            return new PredicateDescriptor
            {
                IdentityKind = p.IdentityKind,
                BuiltInParameter = p.BuiltInParameter,
                SharedParameterGuid = p.SharedParameterGuid,
                ProjectParameterId = p.ProjectParameterId,
                ProjectParameterUniqueId = p.ProjectParameterUniqueId,
                ProjectParameterName = p.ProjectParameterName,
                ProjectParameterProjectIdentity = p.ProjectParameterProjectIdentity,
                ParameterBound = p.ParameterBound,
                Operator = p.Operator,
                ValueKind = p.ValueKind,
                Value = p.Value,
                Tolerance = p.Tolerance,
                ValueIsInternal = p.ValueIsInternal,
                DoubleSpecIdentity = p.DoubleSpecIdentity,
                DoubleSpecBound = p.DoubleSpecBound,
                ElementValueId = p.ElementValueId,
                ElementValueUniqueId = p.ElementValueUniqueId,
                ElementValueProjectIdentity = p.ElementValueProjectIdentity,
                ElementValueBound = p.ElementValueBound
            };
        }

        /// <summary>
        /// A destination entry for the target combo box. The combo shows Name through ToString, and
        /// BuildRule reads Id and Name back from the selected entry.
        /// </summary>
        private sealed class TargetOption
        {
            internal readonly int Id;
            internal readonly string Name;

            internal TargetOption(int id, string name)
            {
                Id = id;
                Name = name;
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }
}
