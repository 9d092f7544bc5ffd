// Workset Control 2025 R25
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.WorksetControl
{
  /// <summary>
  /// Asks the user to pick one target when a finding matches rules with different destinations. The
  /// choice leaves the form through the Chosen event as the option's integer key.
  /// </summary>
  internal sealed class ConflictChoiceForm : Form
  {
    private readonly ComboBox destinations = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label explanation = new System.Windows.Forms.Label();
    /// <summary>
    /// Raised with the selected Destination's Id just before the form closes. Cancel, or closing
    /// the window, raises nothing.
    /// </summary>
    internal event Action<int> Chosen;
    /// <summary>
    /// Each option key becomes a Destination Id and each value becomes its shown name. Options is
    /// read only here, so later changes to the list do not reach the combo box.
    /// </summary>
    internal ConflictChoiceForm(AuditFinding finding, IList<KeyValuePair<int, string>> options)
    {
      MinimumSize = new Size(640, 330); ClientSize = new Size(760, 360); ZalnetraUi.ConfigureToolForm(this, "Workset Control Conflict Target | 0.1.4");
      // Docking is off so that the Layout handler below can set the root's bounds relative to the
      // header control.
      TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, ColumnCount = 1, RowCount = 4, Padding = new Padding(16), BackColor = ZalnetraUi.PanelBackground };
      // The rows hold, in order, the explanation, the combo box, the current-state line and the
      // buttons. Only the third row grows with the window.
      root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
      root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
      explanation.Dock = DockStyle.Fill; explanation.Text = string.Format("Element {0} [{1}] matches rules with different targets. Choose one matching current user workset; only a checked finding may be changed.", finding.ElementName, finding.ElementId);
      destinations.Dock = DockStyle.Fill;
      foreach (KeyValuePair<int, string> option in options) destinations.Items.Add(new Destination(option.Key, option.Value));
      // With an empty options list nothing is selected, and the choose button then does nothing
      // while the form stays open.
      if (destinations.Items.Count > 0) destinations.SelectedIndex = 0;
      Label current = new Label { Dock = DockStyle.Fill, Text = "Current: " + finding.CurrentWorksetName + ". Matching rules: " + finding.MatchDetails, AutoEllipsis = true };
      TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
      buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f)); buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
      Button ok = new Button { Text = "Choose target", Dock = DockStyle.Fill, Margin = new Padding(4) };
      Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = new Padding(4) };
      // A null selection returns before Chosen is raised or the form closes, so a listener only
      // receives an Id taken from options.
      ok.Click += delegate { Destination selected = destinations.SelectedItem as Destination; if (selected == null) return; if (Chosen != null) Chosen(selected.Id); Close(); };
      cancel.Click += delegate { Close(); };
      buttons.Controls.Add(ok, 0, 0); buttons.Controls.Add(cancel, 1, 0);
      root.Controls.Add(explanation, 0, 0); root.Controls.Add(destinations, 0, 1); root.Controls.Add(current, 0, 2); root.Controls.Add(buttons, 0, 3);
      Controls.Add(root);
      // When a control named "__zentanorHeader" exists, the root fills the client area below it
      // with a 1 pixel inset on the left, right and bottom. For example, a 760 by 360 client with
      // a header bottom at 40 gives bounds (1, 40, 758, 319). Math.Max keeps the size at zero or
      // more when the window is very small.
      Layout += delegate { Control header = Controls["__zentanorHeader"]; if (header != null) root.Bounds = new Rectangle(1, header.Bottom, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - header.Bottom - 1)); };
      // PerformLayout raises Layout at once, so the root gets its bounds now instead of waiting
      // for a later resize.
      ZalnetraUi.ApplyFonts(this); PerformLayout();
    }

    /// <summary>
    /// This is a combo box item, and ComboBox shows it through ToString, so id 7 with the name
    /// "Shared" appears as "Shared [7]".
    /// </summary>
    private sealed class Destination
    {
      internal readonly int Id;
      private readonly string name;
      internal Destination(int id, string value) { Id = id; name = value; }
      public override string ToString() { return name + " [" + Id + "]"; }
    }

  }
  internal static class DoubleSpec
  {
    /// <summary>
    /// Builds a text key from the definition's data type, so a TypeId of X gives "forge:X". A null
    /// definition or a blank TypeId throws instead of returning an empty key.
    /// </summary>
    internal static string Identity(Autodesk.Revit.DB.Definition definition)
    {
      if (definition == null) throw new InvalidOperationException("Double parameter definition is unavailable.");
      Autodesk.Revit.DB.ForgeTypeId spec = definition.GetDataType();
      string text = spec == null ? null : spec.TypeId;
      if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Double parameter spec is unavailable.");
      return "forge:" + text;
    }
    /// <summary>
    /// Non-Double predicates return at once. A Double predicate must be bound and carry an
    /// identity, and the chosen parameter's identity must equal it by ordinal comparison. Otherwise
    /// the method throws and asks for the value and tolerance to be entered again.
    /// </summary>
    internal static void Validate(ParameterChoice choice, PredicateDescriptor predicate)
    {
      if (predicate.ValueKind != RuleValueKind.Double) return;
      if (!predicate.DoubleSpecBound || string.IsNullOrWhiteSpace(predicate.DoubleSpecIdentity)) throw new InvalidOperationException("Double value/tolerance needs explicit re-entry against its native spec.");
      if (choice == null || string.IsNullOrWhiteSpace(choice.DoubleSpecIdentity) || !string.Equals(choice.DoubleSpecIdentity, predicate.DoubleSpecIdentity, StringComparison.Ordinal)) throw new InvalidOperationException("Double parameter spec changed; re-enter value and tolerance explicitly.");
    }
  }
}
