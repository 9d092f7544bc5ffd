/*
 * A Windows Forms window for workset rules and audit results that holds no rule logic of its own.
 * Each wired button raises Requested with a fixed command string for a host to act on, and the
 * host pushes data back through the Set methods and reads choices through the Chosen, Checked and
 * Selected members. Three private lists run index for index beside visible lists: worksetIds
 * beside Worksets, ruleItems beside Rules, and findings beside Results. SetCategories and
 * SetWorksets must run before RestoreOptions or a rule selection, because those only pick among
 * items already loaded.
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
    /// <summary>
    /// Raised with the command name of the clicked button; with no subscriber a click does nothing.
    /// </summary>
    internal event Action<string> Requested;

    internal readonly ComboBox Route = new ComboBox
    { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ComboBox Target = new ComboBox
    { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly TextBox RuleName = new TextBox();
    internal readonly ComboBox CategoryId = new ComboBox
    { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly TextBox ParameterId = new TextBox();
    internal readonly TextBox ParameterValue = new TextBox();
    internal readonly ComboBox Join = new ComboBox
    { DropDownStyle = ComboBoxStyle.DropDownList };
    internal readonly ZalnetraCheckedListBox Results = new ZalnetraCheckedListBox();
    internal readonly TextBox Details = new TextBox
    { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    internal readonly ZalnetraCheckedListBox Worksets = new ZalnetraCheckedListBox();
    internal readonly ListBox Rules = new ListBox { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds the rules in the same order as the Rules rows, so a row index is also an index here.
    /// </summary>
    private readonly List<WorksetRule> ruleItems = new List<WorksetRule>();
    internal readonly Label Status = new Label
    { Text = "Ready. Save rules explicitly before relying on them in another session." };
    /// <summary>
    /// Matches Results row for row after SetFindings; SetOutcomeLines empties it, and the bounds
    /// checks against findings.Count then make outcome rows count as no finding.
    /// </summary>
    private readonly List<AuditFinding> findings = new List<AuditFinding>();
    /// <summary>
    /// Holds workset ids in the same order as the Worksets rows, because the checked list itself
    /// holds only names.
    /// </summary>
    private readonly List<int> worksetIds = new List<int>();

    private readonly Button scan = Button("Scan");
    private readonly Button apply = Button("Correct checked");
    private readonly Button select = Button("Select / show");
    private readonly Button saveOptions = Button("Save options");
    private readonly Button save = Button("Edit rule");
    private readonly Button fresh = Button("New rule");
    private readonly Button toggle = Button("Enable / disable");
    private readonly Button delete = Button("Delete rule");
    private readonly Button export = Button("Export");
    private readonly Button import = Button("Import");
    private readonly Button bind = Button("Bind import");
    private readonly Button commit = Button("Save import");
    private readonly Button resolve = Button("Resolve conflict");
    private readonly Button isolate = Button("Isolate checked worksets");
    private readonly Button restore = Button("Restore view");
    private readonly Button cancel = Button("Cancel");
    private readonly Button close = Button("Close");

    internal WorksetForm()
    {
      MinimumSize = new Size(920, 620);
      ClientSize = new Size(1120, 760);
      ZalnetraUi.ConfigureToolForm(this,
        "Workset Control | 0.1.4");
      Route.Items.AddRange(new object[]
      { "Whole project", "Current selection", "Pick elements", "Pick area" });
      Route.SelectedIndex = 0;
      Join.Items.AddRange(new object[] { "All predicates", "Any predicate" });
      Join.SelectedIndex = 0;
      ParameterId.Multiline = ParameterValue.Multiline = true;
      ParameterId.ScrollBars = ParameterValue.ScrollBars = ScrollBars.Vertical;
      Results.CheckOnClick = false;
      Worksets.CheckOnClick = false;
      Results.IntegralHeight = Worksets.IntegralHeight = false;
      Results.Dock = Worksets.Dock = DockStyle.Fill;
      // Root is not docked; the Layout handler below sets its bounds, so its anchors and default
      // bounds apply only until that runs.
      TableLayoutPanel root = new TableLayoutPanel
      { Dock = DockStyle.None,
        Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
        Padding = new Padding(16),
        ColumnCount = 2, RowCount = 3, BackColor = ZalnetraUi.PanelBackground };
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
      root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
      // The top band is a fixed 280 pixels and the footer 80; the evidence row takes whatever
      // height is left.
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 280));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));

      // Top left cell: the route choice, the edit, import and export buttons, and a fixed note.
      TableLayoutPanel rules = new TableLayoutPanel
      { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
      rules.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
      rules.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
      rules.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      Route.Dock = DockStyle.Fill;
      rules.Controls.Add(Route, 0, 0);
      rules.Controls.Add(Row(save, import, export), 0, 1);
      rules.Controls.Add(new Label
      { Text = "Rules are edited with category and native parameter choices. Imported rules "
        + "require explicit destination and parameter/value binding.",
        Dock = DockStyle.Fill }, 0, 2);
      root.Controls.Add(rules, 0, 0);

      // Top right cell: the rule list, two rows of rule and import buttons, the workset list, then
      // isolate and restore.
      TableLayoutPanel catalog = new TableLayoutPanel
      { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
      catalog.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
      catalog.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      catalog.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      catalog.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
      catalog.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
      catalog.Controls.Add(Rules, 0, 0);
      catalog.Controls.Add(Row(fresh, toggle, delete), 0, 1);
      catalog.Controls.Add(Row(bind, commit, resolve), 0, 2);
      catalog.Controls.Add(Worksets, 0, 3);
      catalog.Controls.Add(Row(isolate, restore), 0, 4);
      root.Controls.Add(catalog, 1, 0);

      // The results list and its details box span both columns beneath the top band.
      TableLayoutPanel evidence = new TableLayoutPanel
      { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
      evidence.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
      evidence.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
      Details.Dock = DockStyle.Fill;
      Results.Dock = DockStyle.Fill;
      evidence.Controls.Add(Results, 0, 0);
      evidence.Controls.Add(Details, 0, 1);
      root.Controls.Add(evidence, 0, 1);
      root.SetColumnSpan(evidence, 2);

      TableLayoutPanel foot = new TableLayoutPanel
      { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
      foot.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
      foot.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
      Status.Dock = DockStyle.Fill; Status.AutoEllipsis = true;
      Status.TextAlign = ContentAlignment.MiddleLeft;
      foot.Controls.Add(Status, 0, 0);
      foot.Controls.Add(Row(scan, select, apply, saveOptions, cancel, close), 0, 1);
      root.Controls.Add(foot, 0, 2);
      root.SetColumnSpan(foot, 2);
      Controls.Add(root);
      // Root is placed by hand below the control named "__zentanorHeader" instead of docking; with
      // no such control the root keeps its default bounds. Math.Max keeps width and height from
      // going negative on a very small window.
      Layout += (_, __) =>
      { Control header = Controls["__zentanorHeader"]; if (header != null) root.Bounds =
          new Rectangle(1, header.Bottom, Math.Max(0, ClientSize.Width - 2),
          Math.Max(0, ClientSize.Height - header.Bottom - 1)); };

      // The host must recognise these exact strings, since Requested passes nothing else to tell
      // the buttons apart.
      Wire(save, "EditRule");
      Wire(import, "Import"); Wire(bind, "BindImport");
      Wire(commit, "CommitImport"); Wire(export, "Export"); Wire(scan, "Scan");
      Wire(toggle, "ToggleRule"); Wire(delete, "DeleteRule"); Wire(fresh, "NewRule");
      Wire(resolve, "ChooseConflict");
      // Choosing a rule copies its settings into the editor controls; choosing a result refreshes
      // the details box.
      Rules.SelectedIndexChanged += (_, __) => LoadSelectedRule();
      Results.SelectedIndexChanged += (_, __) => ShowDetails();
      Wire(select, "Select"); Wire(apply, "Apply");
      Wire(isolate, "Isolate"); Wire(restore, "Restore");
      Wire(saveOptions, "SaveOptions"); Wire(cancel, "Cancel");
      // Close is handled here and never reaches Requested.
      close.Click += (_, __) => Close();
      ZalnetraUi.ApplyFonts(this);
      // Forces one layout pass so the Layout handler places root straight away.
      PerformLayout();
    }

    /// <summary>
    /// Requested is checked when the click happens, so handlers added after construction are still
    /// called.
    /// </summary>
    private void Wire(Button button, string command)
    { button.Click += (_, __) => { if (Requested != null) Requested(command); }; }

    private static Button Button(string label)
    { return new Button { Text = label, Dock = DockStyle.Fill, Margin = new Padding(4) }; }

    private static void AddField(
      TableLayoutPanel table, int row, string label, Control field)
    {
      table.Controls.Add(new Label
      { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
      field.Dock = DockStyle.Fill; field.Margin = new Padding(4);
      table.Controls.Add(field, 1, row);
    }

    /// <summary>
    /// Lays controls out left to right in equal shares; three buttons get 33.3% each and the six
    /// footer buttons 16.7% each.
    /// </summary>
    private static TableLayoutPanel Row(params Control[] controls)
    {
      TableLayoutPanel table = new TableLayoutPanel
      { Dock = DockStyle.Fill, ColumnCount = controls.Length, RowCount = 1 };
      table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
      foreach (Control control in controls)
      { table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,
          100f / controls.Length)); table.Controls.Add(control); }
      return table;
    }

    /// <summary>
    /// Refills both workset lists and the id list together so their indexes stay aligned, which
    /// also drops any checks. The first target is selected; with no worksets there is no selection
    /// and ChosenTarget returns 0.
    /// </summary>
    internal void SetWorksets(IEnumerable<KeyValuePair<int, string>> values)
    {
      worksetIds.Clear(); Worksets.Items.Clear(); Target.Items.Clear();
      foreach (KeyValuePair<int, string> item in values)
      {
        worksetIds.Add(item.Key); Worksets.Items.Add(item.Value);
        Target.Items.Add(new TargetItem(item.Key, item.Value));
      }
      if (Target.Items.Count > 0) Target.SelectedIndex = 0;
    }

    /// <summary>
    /// Orders categories by display name, ignoring case under the current culture, so the id plays
    /// no part in the order.
    /// </summary>
    internal void SetCategories(IEnumerable<KeyValuePair<int, string>> values)
    {
      CategoryId.Items.Clear();
      foreach (KeyValuePair<int, string> item in values.OrderBy(
        p => p.Value, StringComparer.CurrentCultureIgnoreCase))
        CategoryId.Items.Add(new TargetItem(item.Key, item.Value));
      if (CategoryId.Items.Count > 0) CategoryId.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns 0 when no category is selected.
    /// </summary>
    internal int ChosenCategory
    { get { return CategoryId.SelectedItem == null ? 0
        : ((TargetItem)CategoryId.SelectedItem).Id; } }

    /// <summary>
    /// Run after the lists are filled, since it only selects existing items. A saved route is used
    /// only if it equals an item's text exactly. The category and target loops do not break, so if
    /// two items share an id the later one is selected, and with no match the current selection
    /// stays. Any join other than Any becomes "All predicates".
    /// </summary>
    internal void RestoreOptions(RuleBook book)
    {
      if (book == null) return;
      if (!string.IsNullOrWhiteSpace(book.LastRoute) && Route.Items.Contains(book.LastRoute))
        Route.SelectedItem = book.LastRoute;
      for (int i = 0; i < CategoryId.Items.Count; i++)
        if (((TargetItem)CategoryId.Items[i]).Id == book.LastCategoryId)
          CategoryId.SelectedIndex = i;
      for (int i = 0; i < Target.Items.Count; i++)
        if (((TargetItem)Target.Items[i]).Id == book.LastTargetWorksetId)
          Target.SelectedIndex = i;
      Join.SelectedIndex = book.LastJoin == RuleJoin.Any ? 1 : 0;
      ParameterId.Text = book.LastParameterLines ?? "";
      ParameterValue.Text = book.LastValueLines ?? "";
    }

    /// <summary>
    /// Each row reads state, name and target; for example an enabled rule "Walls" aimed at "Arch"
    /// with an invalid reason shows "[ON] Walls -&gt; Arch [INVALID]".
    /// </summary>
    internal void SetRules(IEnumerable<WorksetRule> values)
    {
      ruleItems.Clear();
      ruleItems.AddRange(values);
      Rules.Items.Clear();
      foreach (WorksetRule rule in ruleItems)
        Rules.Items.Add((rule.Enabled ? "[ON] " : "[OFF] ") + rule.Name
          + " -> " + rule.TargetWorksetName + (string.IsNullOrWhiteSpace(rule.InvalidReason)
          ? "" : " [INVALID]"));
    }

    /// <summary>
    /// Returns null when no rule row is selected.
    /// </summary>
    internal string SelectedRuleId
    { get { return Rules.SelectedIndex < 0 ? null : ruleItems[Rules.SelectedIndex].RuleId; } }

    /// <summary>
    /// Writes one line per predicate in each box, "parameter | operator" on the left and the value
    /// on the right, so line n of both boxes is the same predicate; with null predicates both boxes
    /// are emptied. The category becomes the first item in list order whose id the rule lists, and
    /// the target the item matching its target id. Without a match the previous selection is kept.
    /// </summary>
    private void LoadSelectedRule()
    {
      if (Rules.SelectedIndex < 0) return;
      WorksetRule r = ruleItems[Rules.SelectedIndex];
      RuleName.Text = r.Name;
      ParameterId.Text = string.Join(Environment.NewLine,
        (r.Predicates ?? new PredicateDescriptor[0]).Select(p => p.BuiltInParameter + " | " + p.Operator));
      ParameterValue.Text = string.Join(Environment.NewLine,
        (r.Predicates ?? new PredicateDescriptor[0]).Select(p => p.Value));
      Join.SelectedIndex = r.Join == RuleJoin.Any ? 1 : 0;
      for (int i = 0; i < CategoryId.Items.Count; i++)
        if (r.CategoryIds != null
            && r.CategoryIds.Contains(((TargetItem)CategoryId.Items[i]).Id))
        { CategoryId.SelectedIndex = i; break; }
      for (int i = 0; i < Target.Items.Count; i++)
        if (((TargetItem)Target.Items[i]).Id == r.TargetWorksetId)
        { Target.SelectedIndex = i; break; }
    }

    /// <summary>
    /// Maps checked row indexes to workset ids through worksetIds, in ascending row order.
    /// </summary>
    internal IList<int> CheckedWorksets()
    {
      return Worksets.CheckedIndices.Cast<int>().Select(index => worksetIds[index]).ToList();
    }

    /// <summary>
    /// Returns 0 when no target is selected; ChosenTargetName returns null in that case and the
    /// shown name otherwise.
    /// </summary>
    internal int ChosenTarget { get { return Target.SelectedItem == null ? 0
        : ((TargetItem)Target.SelectedItem).Id; } }
    internal string ChosenTargetName { get { return Target.SelectedItem == null ? null
        : Target.SelectedItem.ToString(); } }

    /// <summary>
    /// Clearing the rows also clears the selection, so the details box is emptied to match.
    /// </summary>
    internal void SetFindings(IEnumerable<AuditFinding> values)
    {
      findings.Clear(); findings.AddRange(values);
      Results.Items.Clear();
      foreach (AuditFinding item in findings) Results.Items.Add(Summary(item));
      Details.Clear();
    }

    /// <summary>
    /// The destination text follows a set order: a chosen conflict target, then the expected
    /// workset, then "conflicting destinations" when more than one destination matched, else "no
    /// known destination". For example, element 42 with no name in "A", expected "B" with id 7,
    /// state WrongWorkset, gives "42 | &lt;unnamed&gt; | A -&gt; B [7] | WrongWorkset".
    /// </summary>
    private static string Summary(AuditFinding item)
    {
      string expected = item.ChosenConflictTargetId.HasValue
        ? "Chosen " + item.ChosenConflictTargetName + " ["
          + item.ChosenConflictTargetId.Value + "]"
        : item.ExpectedWorksetId.HasValue
        ? item.ExpectedWorksetName + " [" + item.ExpectedWorksetId.Value + "]"
        : item.MatchingDestinationIds != null && item.MatchingDestinationIds.Length > 1
          ? "conflicting destinations"
          : "no known destination";
      return item.ElementId + " | " + (item.ElementName ?? "<unnamed>")
        + " | " + (item.CurrentWorksetName ?? "workset?") + " -> " + expected
        + " | " + item.State;
    }

    /// <summary>
    /// The Expected line falls back from the chosen target to the expected workset and then to "No
    /// unique destination"; outcome rows and no selection both give an empty box.
    /// </summary>
    private void ShowDetails()
    {
      AuditFinding f = SelectedFinding;
      Details.Text = f == null ? "" : "Element: " + f.ElementName + " [" + f.ElementId + "]"
        + Environment.NewLine + "Category: " + f.CategoryName + Environment.NewLine
        + "Current: " + f.CurrentWorksetName + " [" + f.CurrentWorksetId + "]" + Environment.NewLine
        + "Expected: " + (f.ChosenConflictTargetName ?? f.ExpectedWorksetName
          ?? "No unique destination") + Environment.NewLine
        + "Matching rules: " + f.MatchDetails + Environment.NewLine
        + "State: " + f.State + "; " + f.Reason;
    }

    internal AuditFinding SelectedFinding
    { get { return Results.SelectedIndex >= 0 && Results.SelectedIndex < findings.Count
        ? findings[Results.SelectedIndex] : null; } }

    /// <summary>
    /// Finds the first finding for the element and throws if it is gone, for example after a new
    /// scan or SetOutcomeLines. Marking it Correctable lets CheckedCorrectionIds return it. The row
    /// text is rewritten in place, and ShowDetails is called directly because reselecting a row
    /// that is already selected raises no change event.
    /// </summary>
    internal void SetConflictChoice(long elementId, int destination, string name)
    {
      int index = findings.FindIndex(f => f.ElementId == elementId);
      if (index < 0) throw new InvalidOperationException("Finding is no longer available.");
      AuditFinding finding = findings[index];
      finding.ChosenConflictTargetId = destination;
      finding.ChosenConflictTargetName = name; finding.Correctable = true;
      Results.Items[index] = Summary(finding);
      Results.SelectedIndex = index; ShowDetails();
    }

    /// <summary>
    /// Results then holds plain text with no findings behind it, so the selection and correction
    /// members report nothing.
    /// </summary>
    internal void SetOutcomeLines(IEnumerable<string> values)
    {
      findings.Clear(); Results.Items.Clear(); Details.Clear();
      foreach (string line in values) Results.Items.Add(line);
    }

    /// <summary>
    /// Skips checked rows that have no finding behind them or whose finding is not correctable.
    /// </summary>
    internal IList<long> CheckedCorrectionIds()
    {
      return Results.CheckedIndices.Cast<int>()
        .Where(i => i < findings.Count && findings[i].Correctable)
        .Select(i => findings[i].ElementId).ToList();
    }

    internal long? SelectedFindingId
    { get { return Results.SelectedIndex >= 0 && Results.SelectedIndex < findings.Count
        ? findings[Results.SelectedIndex].ElementId : (long?)null; } }

    /// <summary>
    /// While busy every input is disabled and Cancel is enabled; Close is not in the list, so it
    /// stays usable.
    /// </summary>
    internal void SetBusy(bool busy)
    {
      foreach (Control control in new Control[]
        { scan, apply, select, save, fresh, toggle, delete, saveOptions, import, bind, commit,
          resolve, export, isolate, restore, Route, Target, RuleName, CategoryId, ParameterId,
          ParameterValue, Join, Rules, Worksets, Results })
        control.Enabled = !busy;
      cancel.Enabled = busy;
    }

    /// <summary>
    /// ToString returns the name, which is the text the combo boxes show and what ChosenTargetName
    /// returns.
    /// </summary>
    private sealed class TargetItem
    { internal readonly int Id; private readonly string name;
      internal TargetItem(int id, string value) { Id = id; name = value; }
      public override string ToString() { return name; } }
  }
}
