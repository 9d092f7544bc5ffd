/*
 * Builds a Windows Forms dialog for workset rules and audit results, and raises Requested with a
 * command name for each button, leaving the work to the handler. The host fills the dialog through
 * SetWorksets, SetCategories, SetRules and SetFindings, then reads choices back through the Chosen
 * and Checked members. Each list box has a private list that matches its items by index: ruleItems
 * for Rules, findings for Results and worksetIds for Worksets. Index lookups depend on that match.
 * RestoreOptions matches saved ids against combo items, so it has effect only after the worksets
 * and categories are loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class WorksetForm : Form
    {
        internal readonly ComboBox Route;
        internal readonly ComboBox Target;
        internal readonly TextBox RuleName;
        internal readonly ComboBox CategoryId;
        internal readonly TextBox ParameterId, ParameterValue;
        internal readonly ComboBox Join;
        internal readonly ZalnetraCheckedListBox Results;
        internal readonly TextBox Details;
        internal readonly ZalnetraCheckedListBox Worksets;
        internal readonly ListBox Rules;
        /// <summary>
        /// Index i holds the rule shown at Rules.Items[i]. SetRules rebuilds both together, and
        /// SelectedRuleId and LoadSelectedRule read through this index.
        /// </summary>
        readonly List<WorksetRule> ruleItems = new List<WorksetRule>();
        internal readonly Label Status = new Label { Text = "Ready. Save rules explicitly before relying on them in another session." };
        /// <summary>
        /// Matches Results by index while findings are shown. After SetOutcomeLines it is empty
        /// while Results holds plain strings, so every lookup checks the index against
        /// findings.Count.
        /// </summary>
        readonly List<AuditFinding> findings = new List<AuditFinding>();
        /// <summary>
        /// Index i holds the id of the workset shown at Worksets.Items[i]. CheckedWorksets turns
        /// checked positions into ids through it.
        /// </summary>
        readonly List<int> worksetIds = new List<int>();
        readonly Button scan, apply, select, saveOptions, save, fresh, toggle, delete, export, import, bind, commit, resolve;
        readonly Button isolate, restore;
        readonly Button cancel, close;
        /// <summary>
        /// Carries command names such as "Scan" or "ChooseConflict". When nothing is subscribed, a
        /// click does nothing.
        /// </summary>
        internal event Action<string> Requested;

        internal WorksetForm()
        {
            Route = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            Target = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            RuleName = new TextBox();
            CategoryId = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            ParameterId = new TextBox(); ParameterValue = new TextBox();
            Join = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            Results = new ZalnetraCheckedListBox();
            Details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            Worksets = new ZalnetraCheckedListBox(); Rules = new ListBox { Dock = DockStyle.Fill };
            scan = Button("Scan"); apply = Button("Correct checked"); select = Button("Select / show"); saveOptions = Button("Save options");
            save = Button("Edit rule"); fresh = Button("New rule"); toggle = Button("Enable / disable");
            delete = Button("Delete rule"); export = Button("Export"); import = Button("Import");
            bind = Button("Bind import"); commit = Button("Save import");
            resolve = Button("Resolve conflict");
            isolate = Button("Isolate checked worksets"); restore = Button("Restore view");
            cancel = Button("Cancel"); close = Button("Close");
            MinimumSize = new Size(920, 620); ClientSize = new Size(1120, 760);
            ZalnetraUi.ConfigureToolForm(this, "Workset Control | 0.1.4");

            Route.Items.AddRange(new object[] { "Whole project", "Current selection", "Pick elements", "Pick area" });
            Route.SelectedIndex = 0;
            Join.Items.AddRange(new object[] { "All predicates", "Any predicate" }); Join.SelectedIndex = 0;
            // Each predicate takes one line. Line i of ParameterId pairs with line i of
            // ParameterValue, which is how LoadSelectedRule writes them.
            ParameterId.Multiline = ParameterValue.Multiline = true;
            ParameterId.ScrollBars = ParameterValue.ScrollBars = ScrollBars.Vertical;
            Results.CheckOnClick = false; Worksets.CheckOnClick = false;
            Results.IntegralHeight = Worksets.IntegralHeight = false; Results.Dock = Worksets.Dock = DockStyle.Fill;

            // Docking is off because the Layout handler below places root by hand, beneath the
            // header control.
            TableLayoutPanel root = new TableLayoutPanel {
                Dock = DockStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(16), ColumnCount = 2, RowCount = 3, BackColor = ZalnetraUi.PanelBackground
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The top row is fixed at 280 px for the rule panels and the middle row takes all
            // remaining height for results. The bottom row is 80 px, which holds the 32 px status
            // row and the 40 px button row.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 280)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));

            TableLayoutPanel left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 36)); left.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Route.Dock = DockStyle.Fill;
            left.Controls.Add(Route, 0, 0);
            left.Controls.Add(Row(save, import, export), 0, 1);
            left.Controls.Add(new Label { Text = "Rules are edited with category and native parameter choices. Imported rules require explicit destination and parameter/value binding.", Dock = DockStyle.Fill }, 0, 2);
            root.Controls.Add(left, 0, 0);

            TableLayoutPanel middle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
            middle.RowStyles.Add(new RowStyle(SizeType.Percent, 45)); middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); middle.RowStyles.Add(new RowStyle(SizeType.Percent, 55)); middle.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            middle.Controls.Add(Rules, 0, 0); middle.Controls.Add(Row(fresh, toggle, delete), 0, 1);
            middle.Controls.Add(Row(bind, commit, resolve), 0, 2);
            middle.Controls.Add(Worksets, 0, 3);
            middle.Controls.Add(Row(isolate, restore), 0, 4);
            root.Controls.Add(middle, 1, 0);

            TableLayoutPanel resultPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 65)); resultPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
            Details.Dock = DockStyle.Fill;
            Results.Dock = DockStyle.Fill;
            resultPanel.Controls.Add(Results, 0, 0); resultPanel.Controls.Add(Details, 0, 1);
            root.Controls.Add(resultPanel, 0, 1); root.SetColumnSpan(resultPanel, 2);

            TableLayoutPanel bottom = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 32)); bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Status.Dock = DockStyle.Fill; Status.AutoEllipsis = true; Status.TextAlign = ContentAlignment.MiddleLeft;
            bottom.Controls.Add(Status, 0, 0);
            bottom.Controls.Add(Row(scan, select, apply, saveOptions, cancel, close), 0, 1);
            root.Controls.Add(bottom, 0, 2); root.SetColumnSpan(bottom, 2);
            Controls.Add(root);
            // When a control keyed "__zentanorHeader" exists, root fills the client area below it
            // with a 1 px margin on the left, right and bottom. For example, a 1120x760 client
            // with header.Bottom 40 gives Rectangle(1, 40, 1118, 719). Math.Max keeps the size
            // from going negative on a tiny window. Without a header, root keeps its default
            // bounds.
            Layout += (sender, e) => { Control header = Controls["__zentanorHeader"]; if (header != null) root.Bounds = new Rectangle(1, header.Bottom, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - header.Bottom - 1)); };
            // Button labels and command names differ, for example "Edit rule" sends "EditRule" and
            // "Resolve conflict" sends "ChooseConflict". The handler interprets only the command
            // string.
            Wire(save, "EditRule"); Wire(import, "Import"); Wire(bind, "BindImport"); Wire(commit, "CommitImport"); Wire(export, "Export"); Wire(scan, "Scan"); Wire(toggle, "ToggleRule"); Wire(delete, "DeleteRule"); Wire(fresh, "NewRule");
            Wire(resolve, "ChooseConflict");
            Rules.SelectedIndexChanged += (sender, e) => LoadSelectedRule();
            Results.SelectedIndexChanged += (sender, e) => ShowDetails();
            // Close shuts the form directly without raising Requested, while Cancel goes through
            // the handler as a command.
            Wire(select, "Select"); Wire(apply, "Apply"); Wire(isolate, "Isolate"); Wire(restore, "Restore"); Wire(saveOptions, "SaveOptions"); Wire(cancel, "Cancel"); close.Click += (sender, e) => Close();
            ZalnetraUi.ApplyFonts(this);
            PerformLayout();
        }

        void Wire(Button button, string command) { button.Click += (sender, e) => { if (Requested != null) Requested(command); }; }
        static Button Button(string label) { return new Button { Text = label, Dock = DockStyle.Fill, Margin = new Padding(4) }; }
        /// <summary>
        /// Puts a label in column 0 and the field in column 1 of the given row, so the table needs
        /// at least two columns.
        /// </summary>
        static void AddField(TableLayoutPanel table, int row, string label, Control field)
        {
            table.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            field.Dock = DockStyle.Fill; field.Margin = new Padding(4);
            table.Controls.Add(field, 1, row);
        }
        /// <summary>
        /// Splits the width equally, at 100/n percent per control. The six bottom buttons get about
        /// 16.67% each. Controls.Add without a position fills cells in argument order.
        /// </summary>
        static TableLayoutPanel Row(params Control[] controls)
        {
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = controls.Length, RowCount = 1 };
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); foreach (Control control in controls)
            { table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f / controls.Length)); table.Controls.Add(control); }
            return table;
        }

        /// <summary>
        /// Loads three views from the same sequence: the id list, the check list and the target
        /// combo. Their positions therefore line up. With empty input Target has no selection and
        /// ChosenTarget returns 0.
        /// </summary>
        internal void SetWorksets(IEnumerable<KeyValuePair<int, string>> values)
        {
            worksetIds.Clear(); Worksets.Items.Clear(); Target.Items.Clear();
            foreach (var pair in values) { worksetIds.Add(pair.Key); Worksets.Items.Add(pair.Value); Target.Items.Add(new TargetItem(pair.Key, pair.Value)); }
            if (Target.Items.Count > 0) Target.SelectedIndex = 0;
        }

        /// <summary>
        /// Sorts by display name with a culture-aware, case-insensitive comparison and keeps the id
        /// inside each item. ChosenCategory returns 0 when nothing is selected.
        /// </summary>
        internal void SetCategories(IEnumerable<KeyValuePair<int, string>> values)
        {
            CategoryId.Items.Clear();
            foreach (var pair in values.OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase))
                CategoryId.Items.Add(new TargetItem(pair.Key, pair.Value));
            if (CategoryId.Items.Count > 0) CategoryId.SelectedIndex = 0;
        }
        internal int ChosenCategory { get { return CategoryId.SelectedItem == null ? 0 : ((TargetItem)CategoryId.SelectedItem).Id; } }

        /// <summary>
        /// A null book changes nothing. A route is restored only if its text matches an existing
        /// item. The category and target loops do not break, so the last matching id wins. With no
        /// match the current selection stays. Null parameter or value text becomes empty.
        /// </summary>
        internal void RestoreOptions(RuleBook book)
        {
            if (book == null) return;
            if (!string.IsNullOrWhiteSpace(book.LastRoute) && Route.Items.Contains(book.LastRoute)) Route.SelectedItem = book.LastRoute;
            for (int i = 0; i < CategoryId.Items.Count; i++)
                if (((TargetItem)CategoryId.Items[i]).Id == book.LastCategoryId) CategoryId.SelectedIndex = i;
            for (int i = 0; i < Target.Items.Count; i++)
                if (((TargetItem)Target.Items[i]).Id == book.LastTargetWorksetId) Target.SelectedIndex = i;
            Join.SelectedIndex = book.LastJoin == RuleJoin.Any ? 1 : 0;
            ParameterId.Text = book.LastParameterLines ?? "";
            ParameterValue.Text = book.LastValueLines ?? "";
        }

        /// <summary>
        /// Each line shows state, name and target. For example, an enabled rule "Walls" targeting
        /// "Shell" with an InvalidReason shows as "[ON] Walls -&gt; Shell [INVALID]".
        /// </summary>
        internal void SetRules(IEnumerable<WorksetRule> values)
        {
            ruleItems.Clear(); ruleItems.AddRange(values); Rules.Items.Clear();
            foreach (WorksetRule rule in ruleItems)
                Rules.Items.Add((rule.Enabled ? "[ON] " : "[OFF] ") + rule.Name + " -> " + rule.TargetWorksetName +
                    (string.IsNullOrWhiteSpace(rule.InvalidReason) ? "" : " [INVALID]"));
        }

        /// <summary>
        /// Returns null when no rule is selected.
        /// </summary>
        internal string SelectedRuleId { get { return Rules.SelectedIndex >= 0 ? ruleItems[Rules.SelectedIndex].RuleId : null; } }
        /// <summary>
        /// Null Predicates counts as empty. Each predicate writes "BuiltInParameter | Operator" on
        /// one line and its value on the matching line of ParameterValue. Only one category can be
        /// shown: the first item in sorted combo order whose id is in CategoryIds. When no category
        /// or target matches, the previous selection stays.
        /// </summary>
        void LoadSelectedRule()
        {
            if (Rules.SelectedIndex < 0) return;
            WorksetRule rule = ruleItems[Rules.SelectedIndex];
            RuleName.Text = rule.Name;
            ParameterId.Text = string.Join(Environment.NewLine, (rule.Predicates ?? new PredicateDescriptor[0]).Select(p => p.BuiltInParameter + " | " + p.Operator));
            ParameterValue.Text = string.Join(Environment.NewLine, (rule.Predicates ?? new PredicateDescriptor[0]).Select(p => p.Value));
            Join.SelectedIndex = rule.Join == RuleJoin.Any ? 1 : 0;
            for (int i = 0; i < CategoryId.Items.Count; i++)
                if (rule.CategoryIds != null && rule.CategoryIds.Contains(((TargetItem)CategoryId.Items[i]).Id)) { CategoryId.SelectedIndex = i; break; }
            for (int i = 0; i < Target.Items.Count; i++) if (((TargetItem)Target.Items[i]).Id == rule.TargetWorksetId) { Target.SelectedIndex = i; break; }
        }

        internal IList<int> CheckedWorksets()
        {
            // Maps checked positions to ids. For example, checked indices 0 and 2 with worksetIds
            // {101, 102, 103} return {101, 103}.
            return Worksets.CheckedIndices.Cast<int>().Select(index => worksetIds[index]).ToList();
        }

        /// <summary>
        /// The id is 0 and the name is null when no target is selected.
        /// </summary>
        internal int ChosenTarget { get { return Target.SelectedItem == null ? 0 : ((TargetItem)Target.SelectedItem).Id; } }
        internal string ChosenTargetName { get { return Target.SelectedItem == null ? null : Target.SelectedItem.ToString(); } }

        /// <summary>
        /// Holds an id alongside display text. ToString supplies the combo text, and
        /// ChosenTargetName reads that text back.
        /// </summary>
        sealed class TargetItem
        {
            internal readonly int Id; readonly string name;
            internal TargetItem(int id, string value) { Id = id; name = value; }
            public override string ToString() { return name; }
        }

        /// <summary>
        /// Clearing Results also drops every check, so checks never carry over from an earlier
        /// scan.
        /// </summary>
        internal void SetFindings(IEnumerable<AuditFinding> values)
        {
            findings.Clear(); findings.AddRange(values); Results.Items.Clear();
            foreach (AuditFinding item in findings) Results.Items.Add(Summary(item));
            Details.Clear();
        }
        /// <summary>
        /// The expected text follows an order of priority: a chosen conflict target, then the
        /// expected workset, then "conflicting destinations" when more than one destination
        /// matched, else "no known destination". For example, element 123 "Wall 1" on "Shell",
        /// expected "Core" id 5 and state WrongWorkset gives "123 | Wall 1 | Shell -&gt; Core [5] |
        /// WrongWorkset".
        /// </summary>
        static string Summary(AuditFinding item)
        {
            string expected = item.ChosenConflictTargetId.HasValue ? "Chosen " + item.ChosenConflictTargetName + " [" + item.ChosenConflictTargetId.Value + "]" :
                item.ExpectedWorksetId.HasValue ? item.ExpectedWorksetName + " [" + item.ExpectedWorksetId.Value + "]" :
                (item.MatchingDestinationIds != null && item.MatchingDestinationIds.Length > 1 ? "conflicting destinations" : "no known destination");
            return item.ElementId + " | " + (item.ElementName ?? "<unnamed>") + " | " + (item.CurrentWorksetName ?? "workset?") + " -> " + expected + " | " + item.State;
        }
        /// <summary>
        /// The text is empty when no finding is selected. "Expected" prefers the chosen conflict
        /// target over the rule's expected workset.
        /// </summary>
        void ShowDetails()
        {
            AuditFinding finding = SelectedFinding;
            Details.Text = finding == null ? "" : "Element: " + finding.ElementName + " [" + finding.ElementId + "]" + Environment.NewLine +
                "Category: " + finding.CategoryName + Environment.NewLine +
                "Current: " + finding.CurrentWorksetName + " [" + finding.CurrentWorksetId + "]" + Environment.NewLine +
                "Expected: " + (finding.ChosenConflictTargetName ?? finding.ExpectedWorksetName ?? "No unique destination") + Environment.NewLine +
                "Matching rules: " + finding.MatchDetails + Environment.NewLine +
                "State: " + finding.State + "; " + finding.Reason;
        }
        internal AuditFinding SelectedFinding { get { return Results.SelectedIndex >= 0 && Results.SelectedIndex < findings.Count ? findings[Results.SelectedIndex] : null; } }

        /// <summary>
        /// Updates the first finding with this element id. It throws when that finding is gone, for
        /// example after SetOutcomeLines. Setting Correctable lets CheckedCorrectionIds return the
        /// element. ShowDetails is called explicitly because reselecting the same index raises no
        /// change event.
        /// </summary>
        internal void SetConflictChoice(long elementId, int destination, string name)
        {
            int index = findings.FindIndex(f => f.ElementId == elementId);
            if (index < 0) throw new InvalidOperationException("Finding is no longer available.");
            AuditFinding finding = findings[index];
            finding.ChosenConflictTargetId = destination;
            finding.ChosenConflictTargetName = name;
            finding.Correctable = true;
            Results.Items[index] = Summary(finding);
            Results.SelectedIndex = index;
            ShowDetails();
        }

        internal void SetOutcomeLines(IEnumerable<string> values)
        {
            // Apply results deliberately remove correction checks; leaving old findings checked
            // would invite applying the same plan twice after Revit has changed worksets.
            findings.Clear(); Results.Items.Clear(); Details.Clear();
            foreach (string value in values) Results.Items.Add(value);
        }

        /// <summary>
        /// Only checked findings marked Correctable count. For example, with indices 0 and 2
        /// checked and finding 2 not correctable, only finding 0's element id is returned. Outcome
        /// lines have no findings behind them and are skipped by the index guard.
        /// </summary>
        internal IList<long> CheckedCorrectionIds()
        {
            return Results.CheckedIndices.Cast<int>().Where(i => i < findings.Count && findings[i].Correctable).Select(i => findings[i].ElementId).ToList();
        }

        internal long? SelectedFindingId {
            get { return Results.SelectedIndex >= 0 && Results.SelectedIndex < findings.Count ? findings[Results.SelectedIndex].ElementId : (long?)null; }
        }

        /// <summary>
        /// Inputs are disabled while busy, and Cancel is enabled only while busy. Close is not in
        /// the array, so it stays enabled in both states.
        /// </summary>
        internal void SetBusy(bool busy)
        {
            foreach (Control control in new Control[] { scan, apply, select, save, fresh, toggle, delete, saveOptions, import, bind, commit, resolve, export, isolate, restore, Route, Target, RuleName, CategoryId, ParameterId, ParameterValue, Join, Rules, Worksets, Results })
                control.Enabled = !busy;
            cancel.Enabled = busy;
        }
    }
}
