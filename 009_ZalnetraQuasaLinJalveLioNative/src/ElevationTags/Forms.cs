/*
 * A Revit settings window for placing elevation tags in the active view. For each kind in
 * ElevationSettingsStore.Kinds it shows an enable checkbox and a tag-type dropdown, and four kinds
 * also get a leader offset box; below these sit sampling and clearance fields and a wall-leader
 * option. LoadContext fills the controls from the document's tag symbols and its saved JSON
 * settings. ReadConfig validates the inputs, saves them and builds an ElevationConfig. Button
 * clicks go through Queue, which puts the action and config on Handler and raises the Revit
 * ExternalEvent, leaving the form busy until SetBusy(false) is called; while busy, closing only
 * sets a flag that the running work reads through Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ComboBox = System.Windows.Forms.ComboBox;
using Control = System.Windows.Forms.Control;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using TextBox = System.Windows.Forms.TextBox;
using View = Autodesk.Revit.DB.View;
using Rectangle = System.Drawing.Rectangle;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    /// <summary>
    /// Keeps one checkbox, one dropdown and an optional offset box per kind in dictionaries keyed
    /// by the kind string, so BuildLayout, LoadContext and ReadConfig all address the same controls
    /// by name.
    /// </summary>
    internal sealed class ElevationSettingsForm : Form
    {
        /// <summary>
        /// enabled, typeBoxes and aboveBoxes are filled once in BuildLayout; aboveBoxes holds only
        /// wall, skirting, ceiling and lighting, and later code reads aboveBoxes["wall"] directly.
        /// </summary>
        private readonly Dictionary<string, CheckBox> enabled = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, ComboBox> typeBoxes = new Dictionary<string, ComboBox>();
        private readonly Dictionary<string, TextBox> aboveBoxes = new Dictionary<string, TextBox>();
        /// <summary>
        /// Filled by LoadContext; a combo box's SelectedIndex maps straight to an index in this
        /// list, which ReadConfig relies on.
        /// </summary>
        private readonly Dictionary<string, List<ElevationSymbolOption>> symbols = new Dictionary<string, List<ElevationSymbolOption>>();
        private readonly ElevationGlyphCheckBox wallLeader = new ElevationGlyphCheckBox();
        /// <summary>
        /// Index of the last category whose checkbox was clicked, or -1 before any click; it is the
        /// start point for shift-click range toggling.
        /// </summary>
        private int checkAnchor = -1;
        private readonly TextBox sampling = new TextBox();
        private readonly TextBox clearance = new TextBox();
        private readonly Label status = new Label();
        private readonly Label viewLabel = new Label();
        private readonly Button run = new Button();
        private readonly Button repair = new Button();
        private readonly Button refresh = new Button();
        private readonly Button close = new Button();
        private readonly TableLayoutPanel settings = new TableLayoutPanel();
        private Document document;
        private string documentUid;
        private string settingsPath;
        /// <summary>
        /// busy is true from a queued request until SetBusy(false); cancelRequested is only read by
        /// the running work through Cancelled.
        /// </summary>
        private bool busy;
        private bool cancelRequested;
        /// <summary>
        /// Set from outside after construction; Queue does nothing while either field is null.
        /// </summary>
        internal ExternalEvent ExternalEvent;
        internal ElevationEventHandler Handler;

        /// <summary>
        /// BuildLayout must run before LoadContext, because LoadContext looks up the per-kind
        /// controls that BuildLayout creates; the Shown handler forces the autosized settings table
        /// to lay out once the window is visible.
        /// </summary>
        internal ElevationSettingsForm(Document document, View view)
        {
            ClientSize = new Size(800, 720);
            MinimumSize = new Size(720, 640);
            StartPosition = FormStartPosition.CenterScreen;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Elevation Tags | 0.1.10");
            BuildLayout();
            LoadContext(document, view);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            Shown += (_, __) => settings.PerformLayout();
            FormClosing += OnClosing;
            FormClosed += OnClosed;
        }

        /// <summary>
        /// Returns true only when both documents are valid, the other document's project UniqueId
        /// equals the one stored by LoadContext, and Equals also holds; after OnClosed or
        /// ReleaseRuntimeResources clears document it always returns false.
        /// </summary>
        internal bool MatchesDocument(Document other)
        {
            return document != null && document.IsValidObject
                && other != null && other.IsValidObject && other.ProjectInformation != null
                && other.ProjectInformation.UniqueId == documentUid
                && other.Equals(document);
        }

        private static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Fill,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };
        }

        private static Button ActionButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 145,
                Height = 34,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary,
                Margin = new Padding(0, 0, 8, 0)
            };
        }

        private static void StyleInput(System.Windows.Forms.Control control)
        {
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            control.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            control.Margin = new Padding(0, 0, 8, 0);
        }

        private static Control InputCell(Control input)
        {
            // Keep inputs inside their cell and vertically centre them.
            var cell = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cell.Controls.Add(input);
            cell.Layout += delegate
            {
                input.Left = 0;
                // The width leaves 8 px free on the right to match the input margin. Example: in a
                // 300×42 cell a 23 px high box gets width 292 and top (42-23)/2 = 9.
                input.Width = Math.Max(1, cell.ClientSize.Width - 8);
                input.Top = Math.Max(0, (cell.ClientSize.Height - input.Height) / 2);
            };
            // Re-centres the input when its own size changes, for example after fonts are applied.
            input.SizeChanged += delegate { cell.PerformLayout(); };
            return cell;
        }

        private void BuildLayout()
        {
            // Six rows: title, active view name, action buttons, scrolling settings (takes all
            // remaining height), refresh button, status line.
            var grid = new TableLayoutPanel { Left = 28, Top = 16, Width = ClientSize.Width - 56, Height = ClientSize.Height - 48 - 36, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, ColumnCount = 1, RowCount = 6, BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));

            var title = Caption("Elevation Tags | 0.1.10");
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
            grid.Controls.Add(title, 0, 0);
            viewLabel.Dock = DockStyle.Fill;
            viewLabel.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            viewLabel.AutoEllipsis = true;
            grid.Controls.Add(viewLabel, 0, 1);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            close.Text = "Close";
            repair.Text = "Straighten selected";
            run.Text = "Create Tags";
            refresh.Text = "Reload tag types";
            // Only these three buttons go into the top action row; with right-to-left flow, Close
            // ends up rightmost and the repair button sits furthest left.
            foreach (var button in new[] { close, run, repair })
            {
                button.Width = button == repair ? 158 : 145;
                button.Height = 34;
                button.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;
                button.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
                actions.Controls.Add(button);
            }
            run.Click += delegate { QueueRun(); };
            repair.Click += delegate { Queue("repair", null); };
            // While a request is running, Close only asks for cancellation and never closes the
            // window.
            close.Click += delegate
            {
                if (busy) { cancelRequested = true; SetStatus("Cancelling..."); }
                else Close();
            };
            grid.Controls.Add(actions, 0, 2);

            settings.ColumnCount = 3;
            // One header row, one row per kind, then the sampling/clearance row and the
            // wall-leader row.
            settings.RowCount = ElevationSettingsStore.Kinds.Length + 3;
            settings.Dock = DockStyle.Top;
            settings.AutoSize = true;
            settings.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            settings.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground;
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F));
            settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            for (int i = 0; i < ElevationSettingsStore.Kinds.Length; i++) settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            settings.Controls.Add(Caption("Category"), 0, 0);
            settings.Controls.Add(Caption("Family : type"), 1, 0);
            settings.Controls.Add(Caption("Above (mm)"), 2, 0);
            // These labels are picked by row-1, so they must follow the order of Kinds, and more
            // than seven kinds would index past the end.
            var labels = new[] { "Walls", "Skirting / SK", "Ceilings", "Lighting", "Rooms", "Doors", "Windows" };
            int row = 1;
            foreach (var kind in ElevationSettingsStore.Kinds)
            {
                var cell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                var check = new ElevationGlyphCheckBox { Text = "", Width = 18, CheckAlign = System.Drawing.ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, Margin = new Padding(0) };
                cell.Controls.Add(check, 0, 0);
                cell.Controls.Add(Caption(labels[row - 1]), 1, 0);
                settings.Controls.Add(cell, 0, row);
                enabled[kind] = check;
                // A per-iteration copy, so each checkbox's delegate toggles its own index rather
                // than the final value of row.
                int indexOfKind = row - 1;
                check.GlyphClicked = delegate(bool shift) { ToggleCategory(indexOfKind, shift); };
                var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                StyleInput(box);
                typeBoxes[kind] = box;
                settings.Controls.Add(InputCell(box), 1, row);
                // Only these four kinds get an above offset box; every other kind shows a fixed
                // "No leader" caption in that column.
                if (kind == "wall" || kind == "skirting" || kind == "ceiling" || kind == "lighting")
                {
                    var above = new TextBox();
                    StyleInput(above);
                    aboveBoxes[kind] = above;
                    settings.Controls.Add(InputCell(above), 2, row);
                }
                else settings.Controls.Add(Caption("No leader"), 2, row);
                row++;
            }
            var numbers = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Margin = new Padding(0) };
            numbers.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            numbers.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188F));
            numbers.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            numbers.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            numbers.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            numbers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            numbers.Controls.Add(Caption("Sampling (model mm)"), 0, 0);
            StyleInput(sampling);
            numbers.Controls.Add(InputCell(sampling), 1, 0);
            numbers.Controls.Add(Caption("Clearance (paper mm)"), 2, 0);
            StyleInput(clearance);
            numbers.Controls.Add(InputCell(clearance), 3, 0);
            settings.Controls.Add(numbers, 0, ElevationSettingsStore.Kinds.Length + 1);
            settings.SetColumnSpan(numbers, 3);
            var leaderOption = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            leaderOption.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25F));
            leaderOption.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            wallLeader.Dock = DockStyle.Fill; wallLeader.Margin = Padding.Empty;
            leaderOption.Controls.Add(wallLeader, 0, 0);
            leaderOption.Controls.Add(Caption("Wall leader (vertical)"), 1, 0);
            settings.Controls.Add(leaderOption, 0, ElevationSettingsStore.Kinds.Length + 2);
            settings.SetColumnSpan(leaderOption, 3);
            // The wall offset can be edited only while the vertical wall leader is on.
            wallLeader.CheckedChanged += delegate { aboveBoxes["wall"].Enabled = wallLeader.Checked; };
            // The autosized settings table sits in a scrolling panel, so it scrolls instead of
            // being clipped when the window is short.
            var scroller = new System.Windows.Forms.Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            scroller.Controls.Add(settings);
            grid.Controls.Add(scroller, 0, 3);
            refresh.Width = 148; refresh.Height = 34; refresh.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground; refresh.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            refresh.Click += delegate { Queue("refresh", null); };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            bottom.Controls.Add(refresh);
            grid.Controls.Add(bottom, 0, 4);
            status.Dock = DockStyle.Fill; status.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary; grid.Controls.Add(status, 0, 5);
            Controls.Add(grid);
            // Once a header control named "__zentanorHeader" exists, the grid is placed below it,
            // with top and bottom gaps scaled by the side margin: a 42 px margin gives scale 1.5,
            // a 24 px gap under the header and 30 px at the bottom.
            Layout += delegate
            {
                var header = Controls["__zentanorHeader"];
                if (header == null)
                    return;
                int sideMargin = Math.Max(28, grid.Left);
                double scale = sideMargin / 28.0;
                int top = header.Bottom + (int)Math.Round(16.0 * scale);
                Rectangle bounds = new Rectangle(
                    sideMargin,
                    top,
                    Math.Max(1, ClientSize.Width - sideMargin * 2),
                    Math.Max(1, ClientSize.Height - top - (int)Math.Round(20.0 * scale)));
                // Bounds are assigned only when they differ, so a layout pass whose result is
                // unchanged does not resize the grid again.
                if (grid.Bounds != bounds)
                    grid.Bounds = bounds;
            };
        }


        /// <summary>
        /// The new state is the opposite of the clicked box's current state. With shift and an
        /// earlier anchor, it is applied to every enabled box between the two indexes. Example:
        /// anchor 1, shift-click index 4 while it is unchecked, and indexes 1 to 4 all become
        /// checked. Disabled boxes are skipped, and the anchor always moves to the clicked index.
        /// </summary>
        internal void ToggleCategory(int index, bool shift)
        {
            var kinds = ElevationSettingsStore.Kinds;
            bool target = !enabled[kinds[index]].Checked;
            int start = shift && checkAnchor >= 0 ? Math.Min(checkAnchor, index) : index;
            int end = shift && checkAnchor >= 0 ? Math.Max(checkAnchor, index) : index;
            for (int i = start; i <= end; i++)
                if (enabled[kinds[i]].Enabled) enabled[kinds[i]].Checked = target;
            checkAnchor = index;
        }

        /// <summary>
        /// Returns the fallback only when the key is absent; any present token, even an empty one,
        /// is converted to its string form.
        /// </summary>
        private static string SavedText(JObject saved, string key, string fallback)
        {
            return saved[key] == null ? fallback : Convert.ToString(saved[key]);
        }

        /// <summary>
        /// May be called again on an open form to switch documents; it rebinds the document, its
        /// UID and settings path, then refills every control from saved settings.
        /// </summary>
        internal void LoadContext(Document current, View view)
        {
            document = current;
            documentUid = current.ProjectInformation.UniqueId;
            settingsPath = ElevationSettingsStore.SettingsPath(current);
            viewLabel.Text = "Active view: " + view.Name;
            var saved = ElevationSettingsStore.Read(current);
            var all = ElevationSettingsStore.Symbols(current);
            foreach (var kind in ElevationSettingsStore.Kinds)
            {
                var box = typeBoxes[kind];
                var check = enabled[kind];
                box.Items.Clear();
                var options = all[kind]; symbols[kind] = options;
                box.Enabled = options.Count > 0; check.Enabled = options.Count > 0;
                // A kind with no loaded tag types shows a placeholder, is disabled and unchecked,
                // so ReadConfig never adds it to the config.
                if (options.Count == 0) { box.Items.Add("(No tag type loaded for this category)"); box.SelectedIndex = 0; check.Checked = false; }
                else
                {
                    int selected = 0;
                    // The default is the option with the highest Score; because the comparison is
                    // strict, the first option wins a tie.
                    for (int i = 0; i < options.Count; i++) { box.Items.Add(options[i]); if (options[i].Score > options[selected].Score) selected = i; }
                    string uid = SavedText(saved, kind + "_uid", "");
                    // A saved UID that still matches an option overrides the score choice; an
                    // unknown or missing UID keeps the default.
                    for (int i = 0; i < options.Count; i++) if (options[i].Uid == uid) { selected = i; break; }
                    box.SelectedIndex = selected;
                    // A missing enabled entry counts as checked.
                    check.Checked = saved[kind + "_enabled"] == null || (bool)saved[kind + "_enabled"];
                }
                TextBox above;
                if (aboveBoxes.TryGetValue(kind, out above))
                {
                    // Default offsets in mm when nothing is saved: wall 12, skirting 6, ceiling
                    // 12, lighting 20; only lighting reaches the last branch, since only these
                    // four kinds have boxes.
                    string fallback = kind == "wall" ? "12" : kind == "skirting" ? "6" : kind == "ceiling" ? "12" : "20";
                    above.Text = SavedText(saved, kind + "_above", fallback);
                }
            }
            // The wall leader is off unless saved as true, which also disables the wall offset box
            // on the next line.
            wallLeader.Checked = saved["wall_leader"] != null && (bool)saved["wall_leader"];
            aboveBoxes["wall"].Enabled = wallLeader.Checked;
            sampling.Text = SavedText(saved, "sampling", "10");
            clearance.Text = SavedText(saved, "clearance", "0.5");
            SetStatus("Ready.");
        }

        internal void SetStatus(string message) { status.Text = message ?? ""; }

        /// <summary>
        /// Locks the settings table and every button except Close, which turns into Cancel;
        /// clearing busy also resets the cancel flag so the next request starts clean.
        /// </summary>
        internal void SetBusy(bool value)
        {
            busy = value;
            settings.Enabled = !value;
            run.Enabled = !value;
            repair.Enabled = !value;
            refresh.Enabled = !value;
            close.Text = value ? "Cancel" : "Close";
            if (!value) cancelRequested = false;
        }

        /// <summary>
        /// Application.DoEvents processes pending window messages first, so a Cancel click made
        /// during long work on the UI thread sets the flag before it is read.
        /// </summary>
        internal bool Cancelled() { Application.DoEvents(); return cancelRequested; }

        /// <summary>
        /// Only raises the flag; any running work stops only when it next calls Cancelled.
        /// </summary>
        internal void CancelForRuntimeStop()
        {
            cancelRequested = true;
        }

        /// <summary>
        /// Disposes the event, notifies the lifecycle state, clears the handler's links back to
        /// this form, then detaches the close handlers so later closing does not report to the
        /// lifecycle again.
        /// </summary>
        internal void ReleaseRuntimeResources()
        {
            if (ExternalEvent != null)
            {
                ExternalEvent.Dispose();
                ExternalEvent = null;
            }
            ElevationRuntimeLifecycle.State.EventDisposed();
            if (Handler != null)
            {
                Handler.Window = null;
                Handler.Request = null;
                Handler.Config = null;
                Handler = null;
            }
            FormClosing -= OnClosing;
            FormClosed -= OnClosed;
            document = null;
            ElevationRuntimeLifecycle.State.FormHandlersRemoved();
        }

        /// <summary>
        /// A comma is treated as a decimal point and the bounds are inclusive. Example: " 0,5 "
        /// parses as 0.5, which passes 0.2–10, while NaN, infinity or text that does not parse
        /// fail. The exception message is what QueueRun shows in the status line.
        /// </summary>
        private static double Numeric(string value, double minimum, double maximum, string label)
        {
            double parsed;
            if (!double.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed) || parsed < minimum || parsed > maximum)
                throw new InvalidOperationException(label + " is outside the allowed range.");
            return parsed;
        }

        /// <summary>
        /// Limits are sampling 2–100 model mm, clearance 0.2–10 paper mm and offsets 1–100 mm. Any
        /// failure throws before Save, so invalid input never overwrites the saved settings.
        /// </summary>
        private ElevationConfig ReadConfig()
        {
            var config = new ElevationConfig();
            var json = new JObject();
            config.Sampling = Numeric(sampling.Text, 2, 100, "Sampling");
            config.Clearance = Numeric(clearance.Text, 0.2, 10, "Clearance");
            config.WallLeader = wallLeader.Checked;
            json["wall_leader"] = config.WallLeader;
            json["sampling"] = config.Sampling;
            json["clearance"] = config.Clearance;
            foreach (var kind in ElevationSettingsStore.Kinds)
            {
                bool on = enabled[kind].Checked;
                json[kind + "_enabled"] = on;
                var options = symbols[kind];
                if (options.Count > 0)
                {
                    int index = typeBoxes[kind].SelectedIndex;
                    if (index < 0 || index >= options.Count) throw new InvalidOperationException("Choose a tag type for " + kind + ".");
                    // Save exact selection even when disabled.
                    var selected = options[index];
                    json[kind + "_uid"] = selected.Uid;
                    // Only checked categories with a valid type reach config.Types, while the JSON
                    // keeps every category's state and choice.
                    if (on)
                    {
                        config.Types[kind] = selected.Id;
                        config.TypeUids[kind] = selected.Uid;
                    }
                }
                TextBox above;
                // Offsets are validated and saved even for unchecked categories and while the wall
                // offset box is disabled.
                if (aboveBoxes.TryGetValue(kind, out above))
                {
                    double value = Numeric(above.Text, 1, 100, "Leader offset for " + kind);
                    config.Above[kind] = value;
                    json[kind + "_above"] = value;
                }
            }
            // Checked only after all fields parse, so at least one enabled category with a tag
            // type is required before anything is saved.
            if (config.Types.Count == 0) throw new InvalidOperationException("Enable at least one tag category.");
            ElevationSettingsStore.Save(settingsPath, json);
            return config;
        }

        /// <summary>
        /// Validation errors end up in the status line and nothing is queued.
        /// </summary>
        private void QueueRun()
        {
            try { Queue("run", ReadConfig()); }
            catch (Exception exception) { SetStatus(exception.Message); }
        }

        /// <summary>
        /// Returns silently if a request is already running, the form is disposed, the event is not
        /// wired or the lifecycle state refuses. The form is marked busy before Raise, so a second
        /// click cannot queue again.
        /// </summary>
        private void Queue(string action, ElevationConfig config)
        {
            if (busy || IsDisposed || Handler == null || ExternalEvent == null
                || !ElevationRuntimeLifecycle.State.TryQueue())
                return;
            SetBusy(true);
            Handler.Request = action; Handler.Config = config; SetStatus("Waiting for Revit...");
            try
            {
                // When Revit accepts the request, the form stays busy and the handler's work
                // decides when to call SetBusy(false).
                if (ExternalEvent.Raise() == global::Autodesk.Revit.UI.ExternalEventRequest.Accepted)
                    return;
                // On rejection or an exception, the request is cleared from the handler and the
                // lifecycle is told, so the form returns to idle with nothing pending.
                Handler.Request = null;
                Handler.Config = null;
                ElevationRuntimeLifecycle.State.RequestRejected();
                SetBusy(false);
                SetStatus("Revit did not accept the request. Finish the active command and retry.");
            }
            catch (Exception exception)
            {
                Handler.Request = null;
                Handler.Config = null;
                ElevationRuntimeLifecycle.State.RequestRejected();
                SetBusy(false);
                SetStatus("Could not request a Revit action: " + exception.Message);
            }
        }

        /// <summary>
        /// While work is running, closing the window is refused and turned into a cancel request.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs args)
        {
            if (!busy)
                return;
            cancelRequested = true;
            args.Cancel = true;
            SetStatus("Cancelling...");
        }

        /// <summary>
        /// Clearing document makes MatchesDocument return false before the lifecycle is told the
        /// window has closed.
        /// </summary>
        private void OnClosed(object sender, FormClosedEventArgs args)
        {
            document = null;
            ElevationRuntimeLifecycle.WindowClosed(this);
        }
    }

    /// <summary>
    /// One tag type offered in a dropdown. The combo box shows Label through ToString, Score picks
    /// the default choice, Uid is what gets saved, and Id is what goes into the config.
    /// </summary>
    internal sealed class ElevationSymbolOption
    {
        internal ElementId Id;
        internal string Uid;
        internal string Label;
        internal int Score;
        public override string ToString() { return Label; }
    }
}
