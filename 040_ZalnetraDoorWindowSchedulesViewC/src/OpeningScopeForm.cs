/*
 * Shows the first page of a three-step wizard. On it the user picks which opening scopes to
 * search, asks the host to collect the family types in use, and checks the types to carry forward.
 * The four scope checkboxes map to a bitmask: it is read back through ScopeMask and restored from
 * savedScopes. Collect only raises CollectRequested. The host then drives the button's progress
 * and hands the results back through SetCollected, which marks the collection as current. Any
 * later scope change clears the list and that flag, so Next stays disabled until collection runs
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;
namespace Zalnetra.DoorWindowSchedules.ViewCreator {
 /// <summary>
 /// The form holds no Revit queries of its own: it stores the document but only exchanges events,
 /// status text and type lists with its host.
 /// </summary>
 internal sealed class OpeningScopeForm : Form {
  private readonly Document document;
  /// <summary>
  /// The array index is also the bit position in ScopeMask, and it follows the labels array: 0
  /// Doors, 1 Windows, 2 Curtain Wall Doors, 3 Curtain Wall Windows.
  /// </summary>
  private readonly GlyphOnlyCheckBox[] scopes = new GlyphOnlyCheckBox[4];
  private readonly OpeningCheckedList types = new OpeningCheckedList();
  /// <summary>
  /// The index of the last glyph click, used as one end of a Shift range; -1 means no glyph has
  /// been clicked yet.
  /// </summary>
  private int scopeAnchor = -1;
  private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
  private readonly Button next; private readonly OperationProgressButton collect;
  /// <summary>
  /// hasCurrentCollection is true only from SetCollected until the next scope change.
  /// loadingCollection is true only while SetCollected fills the list, so the checks it sets
  /// programmatically do not raise TypeSelectionChanged.
  /// </summary>
  private bool hasCurrentCollection, loadingCollection;
  internal event EventHandler CollectRequested, NextRequested, ScopeChanged, TypeSelectionChanged;
  /// <summary>
  /// Stays null until Next is first clicked, and is then replaced on every click, even when nothing
  /// is checked.
  /// </summary>
  internal List<SelectedOpeningType> SelectedTypes { get; private set; }
  internal bool HasCurrentCollection { get { return hasCurrentCollection; } }
  /// <summary>
  /// The keys are sorted ordinally, so two lists holding the same types compare equal whatever
  /// their display order.
  /// </summary>
  internal List<string> CollectedTypeKeys { get { return types.AllTypes.Select(item => item.Identity.Key).OrderBy(item => item, StringComparer.Ordinal).ToList(); } }
  internal List<string> SelectedTypeKeys { get { return types.CheckedTypes.Select(item => item.Identity.Key).OrderBy(item => item, StringComparer.Ordinal).ToList(); } }
  internal int ScopeMask {
   // Sets bit i for each checked box. For example, Doors plus Curtain Wall Windows gives 1 | 8 =
   // 9.
   get { int mask = 0; for (int index = 0; index < 4; index++) if (scopes[index].Checked) mask |= 1 << index; return mask; }
  }
  /// <summary>
  /// savedScopes is decoded with the same bit layout, so 9 checks Doors and Curtain Wall Windows.
  /// Checked is set in the initializer, before the CheckedChanged handler is attached, so restoring
  /// a saved mask does not clear anything or raise ScopeChanged.
  /// </summary>
  internal OpeningScopeForm(Document document, int savedScopes) {
   this.document = document; Text = "ZENTANOR | Create Openings Views"; ClientSize = new Size(960, 640);
   MinimumSize = new Size(800, 520); ZalnetraUi.ConfigureToolForm(this, "Create Openings Views");
   ModelessWindowChrome.AddMinimize(this);
   TableLayoutPanel root = new TableLayoutPanel { Name = "scopeGrid", ColumnCount = 1, RowCount = 5 };
   root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
   // The rows are: title 40 px, scope row 48 px, type list filling the rest, status 40 px and
   // actions 40 px.
   foreach (float height in new[] { 40f, 48f }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
   root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
   root.Controls.Add(new Label { Text = "1 / 3 — Collect used family types", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
   // Eight columns, one pair per scope: a 24 px glyph column, then a 25% label column.
   TableLayoutPanel scopeRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Margin = Padding.Empty };
   string[] labels = { "Doors", "Windows", "Curtain Wall Doors", "Curtain Wall Windows" };
   for (int scopeIndex = 0; scopeIndex < 4; scopeIndex++) {
    // A per-iteration copy for the lambdas. The for variable is shared across iterations and ends
    // at 4, which would make every handler index past the array.
    int index = scopeIndex;
    scopeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
    scopeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
    scopes[scopeIndex] = new GlyphOnlyCheckBox { Name = "scope" + scopeIndex, AccessibleName = labels[scopeIndex], Dock = DockStyle.Fill, CheckAlign = ContentAlignment.MiddleCenter,
     Checked = (savedScopes & (1 << scopeIndex)) != 0 };
    scopeRow.Controls.Add(scopes[scopeIndex], scopeIndex * 2, 0);
    Label scopeText = new Label { Text = labels[scopeIndex], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
    // Clicking the text label toggles the checkbox beside it, so the whole label acts as a target.
    scopeText.Click += (s, e) => scopes[index].ToggleFromCompanionLabel();
    scopeRow.Controls.Add(scopeText, scopeIndex * 2 + 1, 0);
    // The clicked box's new value is applied to every index that InclusiveRange yields from the
    // anchor, the clicked index, the count 4 and the Shift state. The anchor then moves to the
    // clicked box.
    scopes[scopeIndex].GlyphClicked += (s, e) => {
     bool value = scopes[index].Checked;
     foreach (int affected in CollectionCore.InclusiveRange(scopeAnchor, index, 4,
      (ModifierKeys & Keys.Shift) != 0)) scopes[affected].Checked = value;
     scopeAnchor = index;
    };
    // Each box whose value really changes, including boxes flipped by a Shift range, discards the
    // collected types and raises ScopeChanged once. The handler uses next, which is assigned later
    // in the constructor; that works because the handler can only run after construction.
    scopes[scopeIndex].CheckedChanged += (s, e) => { types.ClearTypes(); hasCurrentCollection = false; next.Enabled = false; status.Text = "Scope changed. Collect Unique Types again."; if (ScopeChanged != null) ScopeChanged(this, EventArgs.Empty); };
   }
   root.Controls.Add(scopeRow, 0, 1); types.Dock = DockStyle.Fill; root.Controls.Add(types, 0, 2); root.Controls.Add(status, 0, 3);
   TableLayoutPanel actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, Margin = Padding.Empty };
   // Five columns: the buttons sit in columns 0, 2 and 4, with 8 px gaps in columns 1 and 3.
   for (int index = 0; index < 3; index++) { actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f)); if (index < 2) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8)); }
   collect = new OperationProgressButton { Text = "Collect Unique Types", Dock = DockStyle.Fill, Margin = Padding.Empty }; next = new Button { Text = "Next", Dock = DockStyle.Fill, Margin = Padding.Empty, Enabled = false };
   Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = Padding.Empty }; actions.Controls.Add(collect, 0, 0); actions.Controls.Add(cancel, 2, 0); actions.Controls.Add(next, 4, 0); root.Controls.Add(actions, 0, 4); Controls.Add(root);
   // On each layout pass, the percentage styles of the three button columns are replaced with
   // absolute widths from RoundedActionWidths. Math.Max keeps every column at least 1 px wide.
   actions.Layout += (s, e) => {
    int[] widths = ViewCreatorLayout.RoundedActionWidths(actions.ClientSize.Width, 3);
    for (int index = 0; index < 3; index++) { actions.ColumnStyles[index * 2].SizeType = SizeType.Absolute; actions.ColumnStyles[index * 2].Width = Math.Max(1, widths[index]); }
   };
   collect.Click += (s, e) => { if (CollectRequested != null) CollectRequested(this, EventArgs.Empty); };
   // An empty check list keeps the user on this page with a hint, and NextRequested is not raised.
   next.Click += (s, e) => { SelectedTypes = types.CheckedTypes; if (SelectedTypes.Count == 0) status.Text = "Check at least one family type."; else if (NextRequested != null) NextRequested(this, EventArgs.Empty); };
   // Setting CancelButton lets Escape trigger the same cancel-and-close path.
   cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); }; CancelButton = cancel;
   ZalnetraUi.ApplyFonts(this);
   // A new Font is built from the current one, so the bold Next button keeps the family and size
   // set by ApplyFonts.
   next.Font = new Font(next.Font, FontStyle.Bold);
   ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Create Openings Views", "0.4.41",
    new ToolRelease("0.4.41", new DateTime(2026, 9, 20), "Adds native builds for every supported Revit version from 2019 through 2026."),
    new ToolRelease("0.4.40", new DateTime(2026, 9, 20), "Moves the section cut 100 mm before the opening midpoint and extends its depth by the same amount."),
    new ToolRelease("0.4.39", new DateTime(2026, 9, 20), "Uses the real plan crop geometry so visible reference planes cannot enlarge the frame."),
    new ToolRelease("0.4.38", new DateTime(2026, 9, 20), "Places section IN and OUT above the opening head, locks the frame right edge at 20 mm, rounds upward to 5 mm and measures the plan clearance above the title strip."),
    new ToolRelease("0.4.37", new DateTime(2026, 9, 20), "Centers all three view captions on their actual opening geometry and removes crop-offset-driven whitespace from annotation placement."),
    new ToolRelease("0.4.36", new DateTime(2026, 9, 20), "Applies the approved mixed sheet-space and view-space measurement grid for compact, exact opening sheets."),
    new ToolRelease("0.4.25", new DateTime(2026, 9, 20), "Aligns section/elevation ground lines using paper-space outlines and verifies alignment after dimensions. Caps the upper crop at 350 mm and places the section top break 250 mm above the opening."),
    new ToolRelease("0.4.24", new DateTime(2026, 9, 19), "Updates the supplied BRIVOTO_D&W ELEV Cover family to the latest BOSS-provided revision."),
    new ToolRelease("0.4.23", new DateTime(2026, 9, 19), "Keeps both plan break lines at the crop ends, fixes the plan dimension at 250 mm, removes per-click page flicker and adds red destructive progress."),
    new ToolRelease("0.4.22", new DateTime(2026, 9, 19), "Retains the physical opening width beyond plan view-range limitations, creates both break lines for doors and windows, and applies the approved sheet annotation placement."),
    new ToolRelease("0.4.21", new DateTime(2026, 9, 19), "Uses the active Collect, Create and Prepare button itself as a real percentage progress indicator with a subtle completed graphite layer."),
    new ToolRelease("0.4.20", new DateTime(2026, 9, 19), "Keeps successful creation and preparation silent and prevents distant plan markers from enlarging the viewport or frame family."),
    new ToolRelease("0.4.19", new DateTime(2026, 9, 19), "Fixes elevation and section lower crops at 100 mm, builds symmetric wall-opening plan crops, isolates distant markers, keeps both plan break lines visible and refreshes the supplied Zero Line family."),
    new ToolRelease("0.4.18", new DateTime(2026, 9, 19), "Builds the sheet actions on one exact modular grid with a double-width bold Prepare action."),
    new ToolRelease("0.4.17", new DateTime(2026, 9, 19), "Reorders the settings actions exactly as approved and keeps Add to Sheet regular weight."),
    new ToolRelease("0.4.16", new DateTime(2026, 9, 19), "Corrects the hidden-crop rotation axis, removes redundant settings text and updates the sheet action order."),
    new ToolRelease("0.4.15", new DateTime(2026, 9, 19), "Separates plan-orientation work from sheet placement, resolves the native crop by visibility and adds owned-output maintenance actions."),
    new ToolRelease("0.4.14", new DateTime(2026, 9, 19), "Rotates only the native plan crop boundary, uses its retained display axes for IN / OUT, aligns section datums independently of annotation extents and places elevation dimensions on the right."),
    new ToolRelease("0.4.13", new DateTime(2026, 9, 19), "Uses host-wall cut faces and the Zero Line strong reference for dimensions without helper reference planes; plan orientation follows the selected elevation side."),
    new ToolRelease("0.4.12", new DateTime(2026, 9, 19), "Retains created views when optional enhancements cannot be applied and reports those steps without stopping the batch."),
    new ToolRelease("0.4.11", new DateTime(2026, 9, 19), "Persists every wizard-page choice and replaces unavailable project choices with safe defaults."),
    new ToolRelease("0.4.10", new DateTime(2026, 9, 19), "Forces plan OUT down and IN up, creates dimensions last and reports only failures with reasons."),
    new ToolRelease("0.4.9", new DateTime(2026, 9, 19), "Corrected family-facing orientation, prepared-view alignment, section crops and host-opening dimensions."),
    new ToolRelease("0.4.8", new DateTime(2026, 9, 19), "Corrected local launcher identity gate that rejected the valid 0.4.7 tool assembly."),
    new ToolRelease("0.4.7", new DateTime(2026, 9, 17), "Uses actual host-wall opening boundaries for crops, dimensions and prepared geometry.", "Adds corrected IN / OUT placement and updated Zero Line / Elev Cover families.", "Starts fresh projects at 500 mm and preserves the finite-choice label-click rule."),
    new ToolRelease("0.4.6", new DateTime(2026, 9, 17), "Saved collected types, checked type selections and wizard choices inside the project."),
    new ToolRelease("0.4.5", new DateTime(2026, 9, 17), "Corrected local-test assembly identity and automatic cleanup of prior owned trial registrations."),
    new ToolRelease("0.4.4", new DateTime(2026, 9, 17), "Corrected Enhanced view geometry and added explicit no-title viewport selection."),
    new ToolRelease("0.4.3", new DateTime(2026, 9, 17), "Optional sheet identifiers are no longer sent to Revit when intentionally blank."),
    new ToolRelease("0.4.2", new DateTime(2026, 9, 17), "Corrected hot-load assembly identity validation."),
    new ToolRelease("0.4.1", new DateTime(2026, 9, 17), "Installer discovery correction for qualified pyRevit 5.1 installations."),
    new ToolRelease("0.4.0", new DateTime(2026, 9, 17), "Added the third-stage sheet preparation workflow."),
    new ToolRelease("0.3.4", new DateTime(2026, 9, 16), "Tracked outputs, Skip by default, automatic category types, All Templates chooser and crop offset for every view kind."),
    new ToolRelease("0.3.3", new DateTime(2026, 9, 16), "Unique-type and instance totals; Back navigation and remembered window placement."),
    new ToolRelease("0.3.2", new DateTime(2026, 9, 16), "Scoped instance quantity per unique type; modeless/minimizable wizard.")));
   // Totals refresh on every check change. The host is notified only when a current collection
   // exists and the change did not come from SetCollected.
   types.CheckedSelectionChanged += (s, e) => { UpdateTotals(); if (hasCurrentCollection && !loadingCollection && TypeSelectionChanged != null) TypeSelectionChanged(this, EventArgs.Empty); };
   ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
   // Fits the root grid into the content bounds above the control named versionFooter, or down to
   // the full client height when that control is absent.
   Layout += (s, e) => { Control footer = Controls["versionFooter"]; LayoutBounds content = ModelessWindowChrome.ContentBounds(this, footer == null ? ClientSize.Height : footer.Top); root.SetBounds(content.X, content.Y, content.Width, content.Height); };
  }
  /// <summary>
  /// scopeGrid is the root grid, so busy mode disables the scope boxes, the type list and all three
  /// buttons together.
  /// </summary>
  internal void SetBusy(bool busy) { Controls["scopeGrid"].Enabled = !busy; UseWaitCursor = busy; }
  /// <summary>
  /// The progress methods only forward to the Collect button, which serves as the progress display;
  /// call them in the order begin, set, complete.
  /// </summary>
  internal void BeginOperationProgress() { collect.BeginProgress(); }
  internal void SetOperationProgress(int percent) { collect.SetProgress(percent); }
  internal void CompleteOperationProgress(bool succeeded) { collect.CompleteProgress(succeeded); }
  internal void SetStatus(string message) { status.Text = message; }
  /// <summary>
  /// Used when nothing earlier is known: both key sets are empty.
  /// </summary>
  internal void SetCollected(List<SelectedOpeningType> found) { SetCollected(found, Enumerable.Empty<string>(), Enumerable.Empty<string>()); }
  /// <summary>
  /// Null key sequences count as empty. Both are turned into ordinal sets and passed to SetTypes
  /// along with the found types.
  /// </summary>
  internal void SetCollected(List<SelectedOpeningType> found, IEnumerable<string> previouslyCollected, IEnumerable<string> previouslySelected) {
   loadingCollection = true;
   try {
    types.SetTypes(found, new HashSet<string>(previouslyCollected ?? Enumerable.Empty<string>(), StringComparer.Ordinal),
     new HashSet<string>(previouslySelected ?? Enumerable.Empty<string>(), StringComparer.Ordinal));
    // Next is enabled when SetTypes left at least one type checked; UpdateTotals then applies the
    // same rule again.
    hasCurrentCollection = true; next.Enabled = types.CheckedTypes.Count > 0; UpdateTotals();
   } finally { loadingCollection = false; }
  }
  /// <summary>
  /// Rewrites the status line from the list contents and enables Next only when at least one type
  /// is checked. For example, three types with 2, 5 and 1 instances, with the first two checked,
  /// give "Total: 3 unique types / 8 instances | Checked: 2 types / 7 instances".
  /// </summary>
  private void UpdateTotals() {
   // Every list item must be a SelectedOpeningType; the Cast would throw on any other item.
   List<SelectedOpeningType> all = types.Items.Cast<SelectedOpeningType>().ToList(); List<SelectedOpeningType> selected = types.CheckedTypes;
   status.Text = "Total: " + all.Count + " unique types / " + all.Sum(item => item.InstanceCount) + " instances   |   Checked: " + selected.Count + " types / " + selected.Sum(item => item.InstanceCount) + " instances";
   next.Enabled = selected.Count > 0;
  }
 }
}
