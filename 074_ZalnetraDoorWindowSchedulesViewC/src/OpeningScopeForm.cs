/*
 * Shows the first step of a wizard: the user picks any of four opening categories, requests a
 * collection, then checks which found family types to carry forward. The form does no collecting
 * itself. It raises CollectRequested, and results come back through SetCollected, while SetBusy
 * and the progress methods drive the Collect button during the work. Changing any scope checkbox
 * empties the list and clears the current-collection flag, so Next stays disabled until
 * SetCollected runs again. Scope choices travel as a four-bit mask that the constructor reads and
 * ScopeMask rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// Owners listen to the four events and call back into the internal methods. No Revit
    /// collection happens inside the form.
    /// </summary>
    internal sealed class OpeningScopeForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Slot i is tied to labels[i] and to bit i of ScopeMask: Doors is bit 0, Windows bit 1,
        /// Curtain Wall Doors bit 2 and Curtain Wall Windows bit 3.
        /// </summary>
        private readonly GlyphOnlyCheckBox[] scopes = new GlyphOnlyCheckBox[4];
        private readonly System.Windows.Forms.Button next;
        private readonly OperationProgressButton collect;
        private readonly OpeningCheckedList types = new OpeningCheckedList();
        private readonly System.Windows.Forms.Label status = new System.Windows.Forms.Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Document document;
        /// <summary>
        /// True only from a completed SetCollected call until the next scope change.
        /// TypeSelectionChanged is raised only while it holds.
        /// </summary>
        private bool hasCurrentCollection;
        /// <summary>
        /// Set for the span of SetCollected, so repopulating the list does not report check changes
        /// as user edits.
        /// </summary>
        private bool loadingCollection;
        /// <summary>
        /// Index of the last glyph the user clicked, used as the start of a Shift range. It is -1
        /// until the first click.
        /// </summary>
        private int scopeAnchor = -1;

        internal event EventHandler CollectRequested, NextRequested, ScopeChanged, TypeSelectionChanged;
        /// <summary>
        /// Null until Next is first clicked. It is reassigned on every click, even when nothing is
        /// checked.
        /// </summary>
        internal List<SelectedOpeningType> SelectedTypes { get; private set; }
        internal bool HasCurrentCollection { get { return hasCurrentCollection; } }
        internal List<string> CollectedTypeKeys
        {
            // The keys of every listed type, checked or not, sorted ordinally so the order does
            // not depend on culture or on list order.
            get { return types.AllTypes.Select(item => item.Identity.Key).OrderBy(item => item, StringComparer.Ordinal).ToList(); }
        }
        internal List<string> SelectedTypeKeys
        {
            get { return types.CheckedTypes.Select(item => item.Identity.Key).OrderBy(item => item, StringComparer.Ordinal).ToList(); }
        }

        /// <summary>
        /// Rebuilt from the checkboxes on each read. For example, Doors and Curtain Wall Doors
        /// checked gives 1 | 4 = 5.
        /// </summary>
        internal int ScopeMask
        {
            get
            {
                int mask = 0;
                for (int index = 0; index < scopes.Length; index++)
                    if (scopes[index].Checked) mask |= 1 << index;
                return mask;
            }
        }

        /// <summary>
        /// savedScopes uses the same bit layout as ScopeMask, so passing a previous ScopeMask value
        /// restores those checkboxes.
        /// </summary>
        internal OpeningScopeForm(Document document, int savedScopes)
        {
            this.document = document;
            Text = "ZENTANOR | Create Openings Views";
            ClientSize = new Size(960, 640);
            MinimumSize = new Size(800, 520);
            ZalnetraUi.ConfigureToolForm(this, "Create Openings Views");
            ModelessWindowChrome.AddMinimize(this);

            // Five rows: a title, the scope strip, the type list taking the remaining height, the
            // status line and the action buttons. The name lets SetBusy find this grid through
            // Controls["scopeGrid"].
            var root = new TableLayoutPanel { Name = "scopeGrid", ColumnCount = 1, RowCount = 5 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (float height in new[] { 40f, 48f }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.Controls.Add(new System.Windows.Forms.Label { Text = "1 / 3 — Collect used family types", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);

            // Eight columns alternate a 24-pixel glyph column with a 25 percent caption column,
            // one pair per scope.
            var scopeList = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 8, Margin = Padding.Empty };
            var labels = new[] { "Doors", "Windows", "Curtain Wall Doors", "Curtain Wall Windows" };
            for (int iControl = 0; iControl < 4; iControl++)
            {
                // A fresh copy per iteration, so each delegate below captures its own scope index
                // rather than the shared loop variable.
                int index = iControl;
                scopeList.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24));
                scopeList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                // Checked is set in the initializer, before CheckedChanged is subscribed.
                // Restoring the saved state therefore does not run that handler, which uses the
                // Next button before it is created. For example, savedScopes 5 checks Doors and
                // Curtain Wall Doors.
                scopes[index] = new GlyphOnlyCheckBox { Name = "scope" + index, AccessibleName = labels[index], Dock = DockStyle.Fill, CheckAlign = ContentAlignment.MiddleCenter, Checked = (savedScopes & (1 << index)) != 0 };
                scopeList.Controls.Add(scopes[index], index * 2, 0);
                var caption = new System.Windows.Forms.Label { Text = labels[index], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
                // Clicking the caption hands the toggle to the checkbox's own companion-label
                // method instead of setting Checked here.
                caption.Click += delegate
                {
                    scopes[index].ToggleFromCompanionLabel();
                };
                scopeList.Controls.Add(caption, index * 2 + 1, 0);
                // The box's new state is copied to every index that CollectionCore.InclusiveRange
                // returns for the anchor, this index and the Shift state. The anchor then moves
                // here. Each box whose value actually changes raises its own CheckedChanged.
                scopes[index].GlyphClicked += delegate
                {
                    bool value = scopes[index].Checked;
                    foreach (int target in CollectionCore.InclusiveRange(scopeAnchor, index, scopes.Length, ModifierKeys.HasFlag(Keys.Shift)))
                        scopes[target].Checked = value;
                    scopeAnchor = index;
                };
                // Any scope change makes the collected list stale. The list is emptied, Next is
                // disabled and the owner is told, which is why the flag must be cleared before
                // ScopeChanged is raised.
                scopes[index].CheckedChanged += delegate
                {
                    types.ClearTypes();
                    hasCurrentCollection = false;
                    next.Enabled = false;
                    status.Text = "Scope changed. Collect Unique Types again.";
                    if (ScopeChanged != null) ScopeChanged(this, EventArgs.Empty);
                };
            }
            root.Controls.Add(scopeList, 0, 1);
            types.Dock = DockStyle.Fill;
            root.Controls.Add(types, 0, 2);
            root.Controls.Add(status, 0, 3);

            // Three button columns are separated by two 8-pixel gaps, so the buttons sit in
            // columns 0, 2 and 4.
            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, Margin = Padding.Empty };
            for (int column = 0; column < 3; column++)
            {
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
                if (column < 2) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8f));
            }
            collect = new OperationProgressButton { Text = "Collect Unique Types", Dock = DockStyle.Fill, Margin = Padding.Empty };
            next = new System.Windows.Forms.Button { Text = "Next", Dock = DockStyle.Fill, Margin = Padding.Empty, Enabled = false };
            var cancel = new System.Windows.Forms.Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = Padding.Empty };
            actions.Controls.Add(collect, 0, 0);
            actions.Controls.Add(cancel, 2, 0);
            actions.Controls.Add(next, 4, 0);
            root.Controls.Add(actions, 0, 4);
            Controls.Add(root);
            // On each layout, the three button columns switch from percentages to absolute widths
            // from RoundedActionWidths. Math.Max keeps each column at least 1 pixel wide when the
            // panel is very narrow.
            actions.Layout += delegate
            {
                int[] widths = ViewCreatorLayout.RoundedActionWidths(actions.ClientSize.Width, 3);
                for (int index = 0; index < 3; index++)
                {
                    actions.ColumnStyles[index * 2].SizeType = SizeType.Absolute;
                    actions.ColumnStyles[index * 2].Width = Math.Max(1, widths[index]);
                }
            };
            collect.Click += delegate { if (CollectRequested != null) CollectRequested(this, EventArgs.Empty); };
            // The checked types are stored before validation. With none checked, the status shows
            // a prompt and NextRequested is not raised.
            next.Click += delegate
            {
                SelectedTypes = types.CheckedTypes;
                if (SelectedTypes.Count == 0) { status.Text = "Check at least one family type."; return; }
                if (NextRequested != null) NextRequested(this, EventArgs.Empty);
            };
            // Because CancelButton is set, Esc runs this same handler, setting DialogResult to
            // Cancel and closing the form.
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            // Set after ApplyFonts, so that call's font choice does not replace the bold face.
            next.Font = new Font(next.Font, FontStyle.Bold);
            // Attaches the tool's release information as a footer. The Layout handler below looks
            // for a control named versionFooter to find where content must end.
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo("Create Openings Views", "0.4.42", new ToolRelease("0.4.42", new DateTime(2026, 10, 29), "Keeps required sheet families available after online tool updates."), new ToolRelease("0.4.41", new DateTime(2026, 9, 20), "Adds native builds for every supported Revit version from 2019 through 2026."), new ToolRelease("0.4.40", new DateTime(2026, 9, 20), "Moves the section cut 100 mm before the opening midpoint and extends its depth by the same amount."), new ToolRelease("0.4.39", new DateTime(2026, 9, 20), "Uses the real plan crop geometry so visible reference planes cannot enlarge the frame."), new ToolRelease("0.4.38", new DateTime(2026, 9, 20), "Places section IN and OUT above the opening head, locks the frame right edge at 20 mm, rounds upward to 5 mm and measures the plan clearance above the title strip."), new ToolRelease("0.4.37", new DateTime(2026, 9, 20), "Centers all three view captions on their actual opening geometry and removes crop-offset-driven whitespace from annotation placement."), new ToolRelease("0.4.36", new DateTime(2026, 9, 20), "Applies the approved mixed sheet-space and view-space measurement grid for compact, exact opening sheets."), new ToolRelease("0.4.25", new DateTime(2026, 9, 20), "Aligns section/elevation ground lines using paper-space outlines and verifies alignment after dimensions. Caps the upper crop at 350 mm and places the section top break 250 mm above the opening."), new ToolRelease("0.4.24", new DateTime(2026, 9, 19), "Updates the supplied BRIVOTO_D&W ELEV Cover family to the latest BOSS-provided revision."), new ToolRelease("0.4.23", new DateTime(2026, 9, 19), "Keeps both plan break lines at the crop ends, fixes the plan dimension at 250 mm, removes per-click page flicker and adds red destructive progress."), new ToolRelease("0.4.22", new DateTime(2026, 9, 19), "Retains the physical opening width beyond plan view-range limitations, creates both break lines for doors and windows, and applies the approved sheet annotation placement."), new ToolRelease("0.4.21", new DateTime(2026, 9, 19), "Uses the active Collect, Create and Prepare button itself as a real percentage progress indicator with a subtle completed graphite layer."), new ToolRelease("0.4.20", new DateTime(2026, 9, 19), "Keeps successful creation and preparation silent and prevents distant plan markers from enlarging the viewport or frame family."), new ToolRelease("0.4.19", new DateTime(2026, 9, 19), "Fixes elevation and section lower crops at 100 mm, builds symmetric wall-opening plan crops, isolates distant markers, keeps both plan break lines visible and refreshes the supplied Zero Line family."), new ToolRelease("0.4.18", new DateTime(2026, 9, 19), "Builds the sheet actions on one exact modular grid with a double-width bold Prepare action."), new ToolRelease("0.4.17", new DateTime(2026, 9, 19), "Reorders the settings actions exactly as approved and keeps Add to Sheet regular weight."), new ToolRelease("0.4.16", new DateTime(2026, 9, 19), "Corrects the hidden-crop rotation axis, removes redundant settings text and updates the sheet action order."), new ToolRelease("0.4.15", new DateTime(2026, 9, 19), "Separates plan-orientation work from sheet placement, resolves the native crop by visibility and adds owned-output maintenance actions."), new ToolRelease("0.4.14", new DateTime(2026, 9, 19), "Rotates only the native plan crop boundary, uses its retained display axes for IN / OUT, aligns section datums independently of annotation extents and places elevation dimensions on the right."), new ToolRelease("0.4.13", new DateTime(2026, 9, 19), "Uses host-wall cut faces and the Zero Line strong reference for dimensions without helper reference planes; plan orientation follows the selected elevation side."), new ToolRelease("0.4.12", new DateTime(2026, 9, 19), "Retains created views when optional enhancements cannot be applied and reports those steps without stopping the batch."), new ToolRelease("0.4.11", new DateTime(2026, 9, 19), "Persists every wizard-page choice and replaces unavailable project choices with safe defaults."), new ToolRelease("0.4.10", new DateTime(2026, 9, 19), "Forces plan OUT down and IN up, creates dimensions last and reports only failures with reasons."), new ToolRelease("0.4.9", new DateTime(2026, 9, 19), "Corrected family-facing orientation, prepared-view alignment, section crops and host-opening dimensions."), new ToolRelease("0.4.8", new DateTime(2026, 9, 19), "Corrected local launcher identity gate that rejected the valid 0.4.7 tool assembly."), new ToolRelease("0.4.7", new DateTime(2026, 9, 17), "Uses actual host-wall opening boundaries for crops, dimensions and prepared geometry.", "Adds corrected IN / OUT placement and updated Zero Line / Elev Cover families.", "Starts fresh projects at 500 mm and preserves the finite-choice label-click rule."), new ToolRelease("0.4.6", new DateTime(2026, 9, 17), "Saved collected types, checked type selections and wizard choices inside the project."), new ToolRelease("0.4.5", new DateTime(2026, 9, 17), "Corrected local-test assembly identity and automatic cleanup of prior owned trial registrations."), new ToolRelease("0.4.4", new DateTime(2026, 9, 17), "Corrected Enhanced view geometry and added explicit no-title viewport selection."), new ToolRelease("0.4.3", new DateTime(2026, 9, 17), "Optional sheet identifiers are no longer sent to Revit when intentionally blank."), new ToolRelease("0.4.2", new DateTime(2026, 9, 17), "Corrected hot-load assembly identity validation."), new ToolRelease("0.4.1", new DateTime(2026, 9, 17), "Installer discovery correction for qualified pyRevit 5.1 installations."), new ToolRelease("0.4.0", new DateTime(2026, 9, 17), "Added the third-stage sheet preparation workflow."), new ToolRelease("0.3.4", new DateTime(2026, 9, 16), "Tracked outputs, Skip by default, automatic category types, All Templates chooser and crop offset for every view kind."), new ToolRelease("0.3.3", new DateTime(2026, 9, 16), "Unique-type and instance totals; Back navigation and remembered window placement."), new ToolRelease("0.3.2", new DateTime(2026, 9, 16), "Scoped instance quantity per unique type; modeless/minimizable wizard.")));
            // Totals refresh on every check change. The event is forwarded only for a current
            // collection and never while SetCollected is loading.
            types.CheckedSelectionChanged += delegate
            {
                UpdateTotals();
                if (hasCurrentCollection && !loadingCollection && TypeSelectionChanged != null) TypeSelectionChanged(this, EventArgs.Empty);
            };
            ZalnetraUi.EnableResponsiveForm(this, MinimumSize);
            // The root grid is placed by hand inside ModelessWindowChrome.ContentBounds. The
            // footer's top is used as the lower limit, or the full client height if no footer is
            // found.
            Layout += delegate
            {
                System.Windows.Forms.Control footer = Controls["versionFooter"];
                LayoutBounds content = ModelessWindowChrome.ContentBounds(this, footer == null ? ClientSize.Height : footer.Top);
                root.SetBounds(content.X, content.Y, content.Width, content.Height);
            };
        }
        /// <summary>
        /// Disabling the root grid disables every control in it, including Collect, Next and
        /// Cancel, not just the scope checkboxes.
        /// </summary>
        internal void SetBusy(bool busy) { Controls["scopeGrid"].Enabled = !busy; UseWaitCursor = busy; }
        internal void BeginOperationProgress() { collect.BeginProgress(); }
        internal void SetOperationProgress(int percent) { collect.SetProgress(percent); }
        internal void CompleteOperationProgress(bool succeeded) { collect.CompleteProgress(succeeded); }
        internal void SetStatus(string message) { status.Text = message; }
        /// <summary>
        /// For a fresh collection with no remembered keys, this passes empty sets for both the
        /// earlier collection and the earlier selection.
        /// </summary>
        internal void SetCollected(List<SelectedOpeningType> found)
        {
            SetCollected(found, Enumerable.Empty<string>(), Enumerable.Empty<string>());
        }
        /// <summary>
        /// Null key sequences are treated as empty. Keys are matched ordinally, the same comparer
        /// the key properties sort with.
        /// </summary>
        internal void SetCollected(List<SelectedOpeningType> found, IEnumerable<string> previouslyCollected, IEnumerable<string> previouslySelected)
        {
            loadingCollection = true;
            try
            {
                types.SetTypes(found, new HashSet<string>(previouslyCollected ?? Enumerable.Empty<string>(), StringComparer.Ordinal),
                    new HashSet<string>(previouslySelected ?? Enumerable.Empty<string>(), StringComparer.Ordinal));
                // Set only after SetTypes returns. If SetTypes throws, the finally block still
                // clears loadingCollection and the flag keeps its earlier value.
                hasCurrentCollection = true;
                next.Enabled = types.CheckedTypes.Count > 0;
                UpdateTotals();
            }
            finally
            {
                loadingCollection = false;
            }
        }
        /// <summary>
        /// Writes both totals and enables Next only when at least one type is checked. For example,
        /// three types with 2, 5 and 1 instances, with the first two checked, read "Total: 3 unique
        /// types / 8 instances | Checked: 2 types / 7 instances".
        /// </summary>
        private void UpdateTotals()
        {
            // Every list item must be a SelectedOpeningType, otherwise Cast throws when the list
            // is enumerated.
            List<SelectedOpeningType> all = types.Items.Cast<SelectedOpeningType>().ToList();
            List<SelectedOpeningType> checkedTypes = types.CheckedTypes;
            status.Text = "Total: " + all.Count + " unique types / "
                + all.Sum(item => item.InstanceCount) + " instances   |   Checked: "
                + checkedTypes.Count + " types / "
                + checkedTypes.Sum(item => item.InstanceCount) + " instances";
            next.Enabled = checkedTypes.Count > 0;
        }
    }
}
