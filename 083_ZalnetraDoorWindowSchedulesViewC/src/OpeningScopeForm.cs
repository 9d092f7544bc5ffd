/*
 * Builds the first page of a modeless wizard in Revit: four scope check boxes choose which opening
 * categories to gather, a checked list shows the collected family types with instance counts, and
 * the buttons raise events for the owner to act on. The form does no collecting itself;
 * CollectRequested hands that work to the owner, which reports back through the progress methods,
 * SetStatus and SetCollected. Any scope change clears the list and marks the collection stale, so
 * Next stays disabled until a new collection arrives. The scope choice is exposed as a bit mask
 * that the owner can pass back in as savedScopes when the form is next opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rocks.ArrayFamilyByPath;
using System.Windows.Forms;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    internal sealed class OpeningScopeForm : Form
    {
        private readonly Autodesk.Revit.DB.Document document;
        /// <summary>
        /// One box per scope, and the array index is also the bit position in ScopeMask and in
        /// savedScopes, so index 0 (Doors) is bit value 1 and index 3 (Curtain Wall Windows) is bit
        /// value 8.
        /// </summary>
        private readonly GlyphOnlyCheckBox[] scopes = new GlyphOnlyCheckBox[4];
        private readonly OpeningCheckedList types = new OpeningCheckedList();
        private readonly Button next;
        private readonly OperationProgressButton collect;
        private readonly Label status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        /// <summary>
        /// True only from a SetCollected call until the next scope change. It gates
        /// TypeSelectionChanged and tells the owner whether the list matches the current scopes.
        /// </summary>
        private bool hasCurrentCollection;
        /// <summary>
        /// Set while SetCollected fills the list, so the check changes that filling causes are not
        /// reported as user edits through TypeSelectionChanged.
        /// </summary>
        private bool loadingCollection;
        /// <summary>
        /// Index of the last glyph-clicked scope, used as the start of a Shift-click range; -1
        /// means no glyph has been clicked yet.
        /// </summary>
        private int scopeAnchor = -1;

        internal event EventHandler CollectRequested;
        internal event EventHandler NextRequested;
        internal event EventHandler ScopeChanged;
        internal event EventHandler TypeSelectionChanged;
        internal List<SelectedOpeningType> SelectedTypes { get; private set; }
        internal bool HasCurrentCollection { get { return hasCurrentCollection; } }
        /// <summary>
        /// Keys of every listed type, sorted ordinally so two collections holding the same types
        /// give equal lists whatever their display order or the culture.
        /// </summary>
        internal List<string> CollectedTypeKeys
        {
            get
            {
                return types.AllTypes.Select(item => item.Identity.Key)
                    .OrderBy(item => item, StringComparer.Ordinal)
                    .ToList();
            }
        }
        /// <summary>
        /// Same ordinal sorting as CollectedTypeKeys, but only for the checked types.
        /// </summary>
        internal List<string> SelectedTypeKeys
        {
            get
            {
                return types.CheckedTypes.Select(item => item.Identity.Key)
                    .OrderBy(item => item, StringComparer.Ordinal)
                    .ToList();
            }
        }
        /// <summary>
        /// Packs the boxes into bits. With Doors and Curtain Wall Doors checked, indices 0 and 2
        /// give 1 | 4 = 5. The constructor decodes the same layout from savedScopes.
        /// </summary>
        internal int ScopeMask
        {
            get
            {
                var result = 0;
                for (var index = 0; index < scopes.Length; index++) if (scopes[index].Checked) result |= 1 << index;
                return result;
            }
        }

        /// <summary>
        /// Lays out five rows: caption, scope row, type list, status line and action buttons.
        /// savedScopes restores the check boxes using the ScopeMask bit layout.
        /// </summary>
        internal OpeningScopeForm(Autodesk.Revit.DB.Document document, int savedScopes)
        {
            this.document = document;
            Text = "ZENTANOR | Create Openings Views";
            ClientSize = new Size(960, 640);
            MinimumSize = new Size(800, 520);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Create Openings Views");
            ModelessWindowChrome.AddMinimize(this);
            var root = new TableLayoutPanel { Name = "scopeGrid", ColumnCount = 1, RowCount = 5 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The first two rows get fixed heights of 40 and 48. Row 2 takes all the remaining
            // height, so the type list grows with the window.
            foreach (var height in new float[] { 40, 48 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.Controls.Add(new Label { Text = "1 / 3 — Collect used family types", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

            // Eight columns alternate a 24-wide glyph column with a 25% label column, giving one
            // pair per scope.
            var scopeGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Margin = Padding.Empty };
            var labels = new[] { "Doors", "Windows", "Curtain Wall Doors", "Curtain Wall Windows" };
            for (var index = 0; index < 4; index++)
            {
                // Copied on each pass so every lambda captures its own index; the for-loop
                // variable is shared across passes.
                var scopeIndex = index;
                scopeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
                scopeGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
                // Checked is set here, before the CheckedChanged handler is attached, so restoring
                // the saved state does not clear the list. For example, savedScopes 5 checks Doors
                // and Curtain Wall Doors.
                scopes[index] = new GlyphOnlyCheckBox
                {
                    Name = "scope" + index,
                    AccessibleName = labels[index],
                    Dock = DockStyle.Fill,
                    CheckAlign = ContentAlignment.MiddleCenter,
                    Checked = (savedScopes & (1 << index)) != 0
                };
                scopeGrid.Controls.Add(scopes[index], index * 2, 0);
                var label = new Label { Text = labels[index], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
                // Clicking the text toggles the box through its own helper instead of setting
                // Checked here.
                label.Click += (sender, args) => scopes[scopeIndex].ToggleFromCompanionLabel();
                scopeGrid.Controls.Add(label, index * 2 + 1, 0);
                // The clicked box's current Checked value is copied to every index InclusiveRange
                // returns. That helper is given the anchor, this index, the count 4 and whether
                // Shift is held. The anchor then moves to this box, so the next Shift-click
                // extends from here.
                scopes[index].GlyphClicked += (sender, args) =>
                {
                    var targetChecked = scopes[scopeIndex].Checked;
                    foreach (var affectedIndex in CollectionCore.InclusiveRange(scopeAnchor, scopeIndex, 4,
                        (ModifierKeys & Keys.Shift) != Keys.None))
                    {
                        scopes[affectedIndex].Checked = targetChecked;
                    }
                    scopeAnchor = scopeIndex;
                };
                // Any check change discards the list and disables Next, because the collected
                // types no longer match the scopes. Each box touched by a Shift range fires this
                // too. The handler refers to next, which is assigned further down; this works
                // because the handler only runs after construction.
                scopes[index].CheckedChanged += (sender, args) =>
                {
                    types.ClearTypes();
                    hasCurrentCollection = false;
                    next.Enabled = false;
                    status.Text = "Scope changed. Collect Unique Types again.";
                    if (ScopeChanged != null) ScopeChanged(this, EventArgs.Empty);
                };
            }
            root.Controls.Add(scopeGrid, 0, 1);
            types.Dock = DockStyle.Fill;
            root.Controls.Add(types, 0, 2);
            root.Controls.Add(status, 0, 3);

            // Five columns hold three buttons separated by two 8-wide gaps, so the buttons sit at
            // columns 0, 2 and 4.
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, Margin = Padding.Empty };
            for (var index = 0; index < 3; index++)
            {
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
                if (index < 2) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            }
            collect = new OperationProgressButton { Text = "Collect Unique Types", Dock = DockStyle.Fill, Margin = Padding.Empty };
            next = new Button { Text = "Next", Dock = DockStyle.Fill, Margin = Padding.Empty, Enabled = false };
            var cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = Padding.Empty };
            actions.Controls.Add(collect, 0, 0);
            actions.Controls.Add(cancel, 2, 0);
            actions.Controls.Add(next, 4, 0);
            root.Controls.Add(actions, 0, 4);
            Controls.Add(root);
            // On each layout, the three button columns are switched to absolute widths from
            // RoundedActionWidths, and the 8-wide gap columns are left as they are. Math.Max keeps
            // every button width at 1 or more.
            actions.Layout += (sender, args) =>
            {
                var widths = ViewCreatorLayout.RoundedActionWidths(actions.ClientSize.Width, 3);
                for (var index = 0; index < 3; index++)
                {
                    actions.ColumnStyles[index * 2].SizeType = SizeType.Absolute;
                    actions.ColumnStyles[index * 2].Width = Math.Max(1, widths[index]);
                }
            };
            collect.Click += (sender, args) => { if (CollectRequested != null) CollectRequested(this, EventArgs.Empty); };
            // Snapshot of the checked types taken at click time; the owner reads SelectedTypes
            // after NextRequested. With none checked, only the status text changes and no event
            // fires.
            next.Click += (sender, args) =>
            {
                SelectedTypes = types.CheckedTypes;
                if (SelectedTypes.Count == 0) { status.Text = "Check at least one family type."; return; }
                if (NextRequested != null) NextRequested(this, EventArgs.Empty);
            };
            // Through CancelButton, the Escape key triggers this same handler.
            cancel.Click += (sender, args) => { DialogResult = DialogResult.Cancel; Close(); };
            CancelButton = cancel;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            // Applied after ApplyFonts and built from whatever font that call left on the button,
            // so only the weight changes.
            next.Font = new Font(next.Font, FontStyle.Bold);
            // Hands the tool's release notes to the shared footer helper. The Layout handler below
            // looks for a control named versionFooter to find where the content must stop.
            Rocks.ArrayFamilyByPath.ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Create Openings Views", "0.4.41", new[] {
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
                new ToolRelease("0.3.2", new DateTime(2026, 9, 16), "Scoped instance quantity per unique type; modeless/minimizable wizard.")
            }));
            // Totals refresh on every check change. The outward event fires only for edits against
            // a current collection, never while SetCollected is loading.
            types.CheckedSelectionChanged += (sender, args) =>
            {
                UpdateTotals();
                if (hasCurrentCollection && !loadingCollection && TypeSelectionChanged != null)
                    TypeSelectionChanged(this, EventArgs.Empty);
            };
            Rocks.ArrayFamilyByPath.ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            // The root panel is positioned by hand inside ContentBounds. Its lower limit is the
            // footer's top edge, or the full client height when no footer is found.
            Layout += (sender, args) =>
            {
                var footer = Controls["versionFooter"];
                var content = ModelessWindowChrome.ContentBounds(this, footer == null ? ClientSize.Height : footer.Top);
                root.SetBounds(content.X, content.Y, content.Width, content.Height);
            };
        }

        /// <summary>
        /// The name scopeGrid belongs to the root panel, not to the inner scope row, so this
        /// enables or disables the whole content area (scopes, list and buttons) while busy.
        /// </summary>
        internal void SetBusy(bool busy) { Controls["scopeGrid"].Enabled = !busy; UseWaitCursor = busy; }
        /// <summary>
        /// Progress is drawn on the Collect button itself. The owner calls BeginOperationProgress,
        /// then SetOperationProgress with percentages, then CompleteOperationProgress.
        /// </summary>
        internal void BeginOperationProgress() { collect.BeginProgress(); }
        internal void SetOperationProgress(int percent) { collect.SetProgress(percent); }
        internal void CompleteOperationProgress(bool succeeded) { collect.CompleteProgress(succeeded); }
        internal void SetStatus(string message) { status.Text = message; }
        /// <summary>
        /// Overload for a fresh collection with no saved keys to restore.
        /// </summary>
        internal void SetCollected(List<SelectedOpeningType> found)
        {
            SetCollected(found,
                Enumerable.Empty<string>(),
                Enumerable.Empty<string>());
        }

        /// <summary>
        /// Prior keys are passed as ordinal sets so the list can restore earlier checks and tell
        /// new types from known ones. A null argument is treated as empty.
        /// </summary>
        internal void SetCollected(List<SelectedOpeningType> found,
            IEnumerable<string> previouslyCollected,
            IEnumerable<string> previouslySelected)
        {
            // Reset in the finally block, so an exception from SetTypes cannot leave user edits
            // permanently unreported.
            loadingCollection = true;
            try
            {
                types.SetTypes(found,
                    new HashSet<string>(previouslyCollected ?? Enumerable.Empty<string>(), StringComparer.Ordinal),
                    new HashSet<string>(previouslySelected ?? Enumerable.Empty<string>(), StringComparer.Ordinal));
                hasCurrentCollection = true;
                next.Enabled = types.CheckedTypes.Count > 0;
                UpdateTotals();
            }
            finally { loadingCollection = false; }
        }

        /// <summary>
        /// Rewrites the status line with totals. Three types with 4, 2 and 1 instances, two of them
        /// checked (4 and 1), read "Total: 3 unique types / 7 instances | Checked: 2 types / 5
        /// instances". Next is enabled only when at least one type is checked.
        /// </summary>
        private void UpdateTotals()
        {
            // Every item in the list is cast to SelectedOpeningType, so any other item type would
            // throw here.
            var all = types.Items.Cast<SelectedOpeningType>().ToList();
            var checkedTypes = types.CheckedTypes;
            status.Text = "Total: " + all.Count + " unique types / " + all.Sum(item => item.InstanceCount) + " instances   |   Checked: "
                + checkedTypes.Count + " types / " + checkedTypes.Sum(item => item.InstanceCount) + " instances";
            next.Enabled = checkedTypes.Count > 0;
        }
    }
}
