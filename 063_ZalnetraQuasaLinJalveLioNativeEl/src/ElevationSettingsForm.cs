/*
 * A Windows Forms tool window that edits per-category tag settings for one Revit document and
 * hands work to Revit through an external event. LoadContext fills each category row from the
 * store's saved JSON and from the tag symbols available in the document. ReadConfig validates the
 * inputs, saves them and builds the config that Queue passes to the handler together with an
 * action name: "run", "repair" or "refresh". While a request is pending, busy disables the inputs
 * and turns Close into Cancel, and Cancelled reports the user's stop request.
 * ReleaseRuntimeResources disposes the event and detaches the handler and the form's close
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;
using TextBox = System.Windows.Forms.TextBox;
using ComboBox = System.Windows.Forms.ComboBox;
using CheckBox = System.Windows.Forms.CheckBox;
using Label = System.Windows.Forms.Label;
using Button = System.Windows.Forms.Button;
using Panel = System.Windows.Forms.Panel;
using Control = System.Windows.Forms.Control;
using Rectangle = System.Drawing.Rectangle;

namespace Zalnetra.QuasaLin.JalveLioNative.ElevationTags
{
    internal sealed class ElevationSettingsForm : Form
    {
        /// <summary>
        /// Both are assigned from outside the constructor; Queue does nothing while either is null.
        /// </summary>
        internal ExternalEvent ExternalEvent;
        internal ElevationEventHandler Handler;

        /// <summary>
        /// These dictionaries are keyed by the strings in ElevationSettingsStore.Kinds; aboveBoxes
        /// holds only wall, skirting, ceiling and lighting.
        /// </summary>
        private readonly Dictionary<string, CheckBox> enabled = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, ComboBox> typeBoxes = new Dictionary<string, ComboBox>();
        private readonly Dictionary<string, TextBox> aboveBoxes = new Dictionary<string, TextBox>();
        /// <summary>
        /// Holds the option list behind each combo, so when options exist, combo index i is
        /// symbols[kind][i]; ReadConfig relies on this mapping.
        /// </summary>
        private readonly Dictionary<string, List<ElevationSymbolOption>> symbols =
            new Dictionary<string, List<ElevationSymbolOption>>();
        private readonly ElevationGlyphCheckBox wallLeader = new ElevationGlyphCheckBox();
        /// <summary>
        /// Index into Kinds of the last toggled category, -1 until the first click; it is the fixed
        /// end of a shift-click range.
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
        /// While busy is set, Close and closing the window only set cancelRequested instead of
        /// closing.
        /// </summary>
        private bool busy, cancelRequested;

        internal ElevationSettingsForm(Document document, View view)
        {
            ClientSize = new Size(800, 720);
            MinimumSize = new Size(720, 640);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Elevation Tags | 0.1.10");
            BuildLayout();
            LoadContext(document, view);
            ZalnetraUi.ApplyFonts(this);
            Shown += delegate { settings.PerformLayout(); };
            FormClosing += OnClosing;
            FormClosed += OnClosed;
        }

        /// <summary>
        /// A form belongs to a document only while its reference is still set and valid, the
        /// project UniqueId matches and the objects are Equal; after OnClosed or
        /// ReleaseRuntimeResources clear document it never matches.
        /// </summary>
        internal bool MatchesDocument(Document other)
        {
            return this.document != null && this.document.IsValidObject && other != null &&
                   other.IsValidObject && other.ProjectInformation != null &&
                   other.ProjectInformation.UniqueId == documentUid && other.Equals(document);
        }

        private static Label Caption(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, ForeColor = ZalnetraUi.TextPrimary,
                               TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
        }

        private static Button ActionButton(string text)
        {
            return new Button { Text = text, Width = 145, Height = 34,
                                BackColor = ZalnetraUi.RaisedBackground,
                                ForeColor = ZalnetraUi.TextPrimary,
                                Margin = new Padding(0, 0, 8, 0) };
        }

        private static void StyleInput(Control control)
        {
            control.Dock = DockStyle.None;
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.BackColor = ZalnetraUi.InputBackground;
            control.ForeColor = ZalnetraUi.TextPrimary;
            control.Margin = new Padding(0, 0, 8, 0);
        }

        /// <summary>
        /// The input is positioned by hand on each layout: it is centred vertically and leaves 8 px
        /// on the right. For example, a 300x42 cell with a 22 px box gives Left 0, Width 292, Top
        /// 10.
        /// </summary>
        private static Control InputCell(Control input)
        {
            Panel cell = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            cell.Controls.Add(input);
            cell.Layout += delegate
            {
                input.Left = 0;
                input.Width = Math.Max(1, cell.ClientSize.Width - 8);
                input.Top = Math.Max(0, (cell.ClientSize.Height - input.Height) / 2);
            };
            // Re-running layout when the input resizes keeps it centred, for example after fonts
            // change its height.
            input.SizeChanged += delegate { cell.PerformLayout(); };
            return cell;
        }

        private void BuildLayout()
        {
            // The initial size leaves room at the bottom; the form's Layout handler below moves
            // the grid under the shared header once that header exists.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Left = 28,
                Top = 16,
                Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = ZalnetraUi.WindowBackground
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            Label title = Caption("Elevation Tags | 0.1.10");
            ZalnetraUi.StyleToolTitle(title);
            grid.Controls.Add(title, 0, 0);
            viewLabel.Dock = DockStyle.Fill;
            viewLabel.ForeColor = ZalnetraUi.TextPrimary;
            viewLabel.AutoEllipsis = true;
            grid.Controls.Add(viewLabel, 0, 1);

            FlowLayoutPanel commandRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            // The row flows right to left, so Close sits at the far right, followed by Create Tags
            // and then Straighten selected; Reload tag types goes in the bottom row.
            close.Text = "Close"; repair.Text = "Straighten selected";
            run.Text = "Create Tags"; refresh.Text = "Reload tag types";
            foreach (Button button in new[] { close, run, repair })
            {
                button.Width = (object)button == repair ? 158 : 145; button.Height = 34;
                button.BackColor = ZalnetraUi.RaisedBackground;
                button.ForeColor = ZalnetraUi.TextPrimary;
                commandRow.Controls.Add(button);
            }
            run.Click += delegate { QueueRun(); };
            repair.Click += delegate { Queue("repair", null); };
            close.Click += delegate
            {
                // Clicking during a request only flags cancellation; the window stays open until
                // SetBusy(false).
                if (busy) { cancelRequested = true; SetStatus("Cancelling..."); } else Close();
            };
            grid.Controls.Add(commandRow, 0, 2);

            settings.ColumnCount = 3;
            // One header row, one row per kind, then the sampling row and the wall-leader row.
            settings.RowCount = ElevationSettingsStore.Kinds.Length + 3;
            settings.Dock = DockStyle.Top;
            settings.AutoSize = true;
            settings.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            settings.BackColor = ZalnetraUi.WindowBackground;
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115));
            settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            for (int row = 0; row < ElevationSettingsStore.Kinds.Length; row++)
                settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            settings.Controls.Add(Caption("Category"), 0, 0);
            settings.Controls.Add(Caption("Family : type"), 1, 0);
            settings.Controls.Add(Caption("Above (mm)"), 2, 0);
            // Labels are matched to Kinds by position, so this array must list the kinds in the
            // same order and have at least as many entries.
            string[] labels = { "Walls", "Skirting / SK", "Ceilings", "Lighting", "Rooms", "Doors", "Windows" };
            foreach (string kind in ElevationSettingsStore.Kinds)
            {
                TableLayoutPanel checkCell = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 1,
                    Margin = new Padding(0)
                };
                checkCell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25));
                checkCell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                ElevationGlyphCheckBox check = new ElevationGlyphCheckBox
                {
                    Text = "", Width = 18, CheckAlign = ContentAlignment.MiddleCenter,
                    Dock = DockStyle.Fill, Margin = new Padding(0)
                };
                checkCell.Controls.Add(check, 0, 0);
                checkCell.Controls.Add(Caption(labels[Array.IndexOf(ElevationSettingsStore.Kinds, kind)]), 1, 0);
                settings.Controls.Add(checkCell, 0, Array.IndexOf(ElevationSettingsStore.Kinds, kind) + 1);
                enabled[kind] = check;
                // The index is captured per iteration, so each glyph callback toggles its own row.
                int indexOfKind = Array.IndexOf(ElevationSettingsStore.Kinds, kind);
                check.GlyphClicked = delegate(bool shift) { ToggleCategory(indexOfKind, shift); };
                ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                StyleInput(combo); typeBoxes[kind] = combo;
                settings.Controls.Add(InputCell(combo), 1, Array.IndexOf(ElevationSettingsStore.Kinds, kind) + 1);
                // Only these four kinds get a leader offset box; the others show a fixed caption
                // and never enter aboveBoxes.
                if (kind == "wall" || kind == "skirting" || kind == "ceiling" || kind == "lighting")
                {
                    TextBox above = new TextBox(); StyleInput(above); aboveBoxes[kind] = above;
                    settings.Controls.Add(InputCell(above), 2, Array.IndexOf(ElevationSettingsStore.Kinds, kind) + 1);
                }
                else settings.Controls.Add(Caption("No leader"), 2, Array.IndexOf(ElevationSettingsStore.Kinds, kind) + 1);
            }
            TableLayoutPanel sampleGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1, Margin = new Padding(0)
            };
            sampleGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sampleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188));
            sampleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            sampleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            sampleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
            sampleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            sampleGrid.Controls.Add(Caption("Sampling (model mm)"), 0, 0); StyleInput(sampling); sampleGrid.Controls.Add(InputCell(sampling), 1, 0);
            sampleGrid.Controls.Add(Caption("Clearance (paper mm)"), 2, 0); StyleInput(clearance); sampleGrid.Controls.Add(InputCell(clearance), 3, 0);
            settings.Controls.Add(sampleGrid, 0, ElevationSettingsStore.Kinds.Length + 1); settings.SetColumnSpan(sampleGrid, 3);
            TableLayoutPanel wallLeaderCell = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty
            };
            wallLeaderCell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 25));
            wallLeaderCell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wallLeader.Dock = DockStyle.Fill;
            wallLeader.Margin = Padding.Empty;
            wallLeaderCell.Controls.Add(wallLeader, 0, 0);
            wallLeaderCell.Controls.Add(Caption("Wall leader (vertical)"), 1, 0);
            settings.Controls.Add(wallLeaderCell, 0, ElevationSettingsStore.Kinds.Length + 2);
            settings.SetColumnSpan(wallLeaderCell, 3);
            // The wall offset can be edited only while the wall leader is on.
            wallLeader.CheckedChanged += delegate { aboveBoxes["wall"].Enabled = wallLeader.Checked; };
            Panel scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
            scroll.Controls.Add(settings); grid.Controls.Add(scroll, 0, 3);

            refresh.Width = 148; refresh.Height = 34; refresh.BackColor = ZalnetraUi.RaisedBackground;
            refresh.ForeColor = ZalnetraUi.TextPrimary; refresh.Click += delegate { Queue("refresh", null); };
            FlowLayoutPanel bottom = new FlowLayoutPanel
            { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            bottom.Controls.Add(refresh); grid.Controls.Add(bottom, 0, 4);
            status.Dock = DockStyle.Fill; status.ForeColor = ZalnetraUi.TextPrimary; grid.Controls.Add(status, 0, 5);
            Controls.Add(grid);
            // When a control named "__zentanorHeader" is present, the grid is placed below it,
            // with gaps scaled by the ratio of the grid's left margin to 28. For example, Left 42
            // gives scale 1.5, a top gap of 24 and a bottom gap of 30.
            Layout += delegate
            {
                Control sharedHeader = Controls["__zentanorHeader"];
                if (sharedHeader == null) return;
                int left = Math.Max(28, grid.Left);
                double scale = left / 28.0;
                int top = sharedHeader.Bottom + (int)Math.Round(16 * scale);
                Rectangle target = new Rectangle(left, top,
                    Math.Max(1, ClientSize.Width - left * 2), Math.Max(1, ClientSize.Height - top - (int)Math.Round(20 * scale)));
                // The bounds are assigned only when they differ, so a layout pass that changes
                // nothing does not set them again.
                if (grid.Bounds != target) grid.Bounds = target;
            };
        }

        /// <summary>
        /// The new state is the inverse of the clicked row's current state. With shift and an
        /// anchor set, that state is applied to every enabled row between the anchor and the click,
        /// inclusive. For example, anchor 1, shift-click on unchecked row 4 checks rows 1 to 4.
        /// Rows disabled for lack of tag types are skipped.
        /// </summary>
        internal void ToggleCategory(int index, bool shift)
        {
            string[] kinds = ElevationSettingsStore.Kinds;
            bool target = !enabled[kinds[index]].Checked;
            int start = shift && checkAnchor >= 0 ? Math.Min(checkAnchor, index) : index;
            int end = shift && checkAnchor >= 0 ? Math.Max(checkAnchor, index) : index;
            for (int i = start; i <= end; i++) if (enabled[kinds[i]].Enabled) enabled[kinds[i]].Checked = target;
            // The anchor moves to the clicked row whether or not shift was held.
            checkAnchor = index;
        }

        /// <summary>
        /// Returns the fallback when the key is absent; a present value is converted to its string
        /// form.
        /// </summary>
        private static string SavedText(JObject saved, string key, string fallback)
        {
            return saved[key] != null ? Convert.ToString(saved[key]) : fallback;
        }

        /// <summary>
        /// Can run again on an open form to rebind it: combos are cleared and refilled, and the
        /// document, UniqueId and settings path are replaced.
        /// </summary>
        internal void LoadContext(Document current, View view)
        {
            document = current;
            documentUid = current.ProjectInformation.UniqueId;
            settingsPath = ElevationSettingsStore.SettingsPath(current);
            viewLabel.Text = "Active view: " + view.Name;
            JObject saved = ElevationSettingsStore.Read(current);
            Dictionary<string, List<ElevationSymbolOption>> available = ElevationSettingsStore.Symbols(current);
            foreach (string kind in ElevationSettingsStore.Kinds)
            {
                ComboBox combo = typeBoxes[kind]; CheckBox box = enabled[kind];
                combo.Items.Clear(); List<ElevationSymbolOption> options = available[kind];
                symbols[kind] = options; combo.Enabled = options.Count > 0; box.Enabled = options.Count > 0;
                // With no symbols, the row shows a placeholder, and both the combo and the
                // checkbox are disabled and unchecked, so ReadConfig skips its type.
                if (options.Count == 0)
                {
                    combo.Items.Add("(No tag type loaded for this category)"); combo.SelectedIndex = 0;
                    box.Checked = false;
                }
                else
                {
                    // The default is the highest Score, with the first one winning on ties because
                    // the comparison is strict; a saved uid that matches an option overrides it.
                    int best = 0;
                    for (int i = 0; i < options.Count; i++)
                    {
                        combo.Items.Add(options[i]);
                        if (options[i].Score > options[best].Score) best = i;
                    }
                    for (int i = 0; i < options.Count; i++)
                        if (options[i].Uid == SavedText(saved, kind + "_uid", "")) { best = i; break; }
                    combo.SelectedIndex = best;
                    // A category is enabled by default when no saved value exists.
                    box.Checked = saved[kind + "_enabled"] == null || (bool)saved[kind + "_enabled"];
                }
                TextBox above;
                if (aboveBoxes.TryGetValue(kind, out above))
                {
                    // Default leader offsets in mm: wall 12, skirting 6, ceiling 12, lighting 20.
                    string fallback = kind == "wall" ? "12" : kind == "skirting" ? "6" : kind == "ceiling" ? "12" : "20";
                    above.Text = SavedText(saved, kind + "_above", fallback);
                }
            }
            // The wall leader is off unless it was saved as true.
            wallLeader.Checked = saved["wall_leader"] != null && (bool)saved["wall_leader"];
            aboveBoxes["wall"].Enabled = wallLeader.Checked;
            sampling.Text = SavedText(saved, "sampling", "10"); clearance.Text = SavedText(saved, "clearance", "0.5");
            SetStatus("Ready.");
        }

        internal void SetStatus(string message) { status.Text = message ?? ""; }

        internal void SetBusy(bool value)
        {
            // Disabling the settings table disables every category row and input inside it in one
            // step.
            busy = value; settings.Enabled = !value; run.Enabled = !value; repair.Enabled = !value;
            refresh.Enabled = !value; close.Text = value ? "Cancel" : "Close";
            // Leaving busy clears the cancel flag, so the next request starts uncancelled.
            if (!value) cancelRequested = false;
        }

        /// <summary>
        /// DoEvents processes pending window messages first, so a Cancel click made during long
        /// work is seen before the flag is read.
        /// </summary>
        internal bool Cancelled() { Application.DoEvents(); return cancelRequested; }
        internal void CancelForRuntimeStop() { cancelRequested = true; }

        /// <summary>
        /// The event is disposed, the handler's references to this form and its request are
        /// cleared, and the close handlers are removed, so a later close does not run OnClosed's
        /// WindowClosed callback.
        /// </summary>
        internal void ReleaseRuntimeResources()
        {
            if (ExternalEvent != null) { ExternalEvent.Dispose(); ExternalEvent = null; }
            ElevationRuntimeLifecycle.State.EventDisposed();
            if (Handler != null)
            {
                Handler.Window = null; Handler.Request = null; Handler.Config = null;
                Handler = null;
            }
            FormClosing -= OnClosing; FormClosed -= OnClosed;
            document = null;
            ElevationRuntimeLifecycle.State.FormHandlersRemoved();
        }

        /// <summary>
        /// Commas become dots and parsing uses the invariant culture, so " 0,5 " gives 0.5.
        /// Unparsable text, NaN, infinity and values outside [minimum, maximum] all throw with the
        /// label, and that message ends up in the status line.
        /// </summary>
        private static double Numeric(string value, double minimum, double maximum, string label)
        {
            double parsed;
            if (!double.TryParse((value ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out parsed) || double.IsNaN(parsed) || double.IsInfinity(parsed) ||
                parsed < minimum || parsed > maximum)
                throw new InvalidOperationException(label + " is outside the allowed range.");
            return parsed;
        }

        /// <summary>
        /// Fields are validated in order: sampling (2 to 100), clearance (0.2 to 10), then each
        /// kind's type and offset (1 to 100). The first failure throws before anything is saved,
        /// and the file is written only after every check passes.
        /// </summary>
        private ElevationConfig ReadConfig()
        {
            ElevationConfig config = new ElevationConfig();
            JObject saved = new JObject();
            config.Sampling = Numeric(sampling.Text, 2, 100, "Sampling");
            config.Clearance = Numeric(clearance.Text, 0.2, 10, "Clearance");
            config.WallLeader = wallLeader.Checked;
            saved["wall_leader"] = config.WallLeader;
            saved["sampling"] = (double)config.Sampling;
            saved["clearance"] = (double)config.Clearance;
            foreach (string kind in ElevationSettingsStore.Kinds)
            {
                bool selected = enabled[kind].Checked;
                saved[kind + "_enabled"] = selected;
                List<ElevationSymbolOption> options = symbols[kind];
                // The chosen uid is saved even for unchecked categories, so the choice is restored
                // next time.
                if (options.Count > 0)
                {
                    int selectedIndex = typeBoxes[kind].SelectedIndex;
                    if (selectedIndex < 0 || selectedIndex >= options.Count)
                        throw new InvalidOperationException("Choose a tag type for " + kind + ".");
                    ElevationSymbolOption option = options[selectedIndex];
                    saved[kind + "_uid"] = option.Uid;
                    // Only checked categories with symbols enter Types, and Types is what the
                    // final count check looks at.
                    if (selected) { config.Types[kind] = option.Id; config.TypeUids[kind] = option.Uid; }
                }
                TextBox above;
                if (aboveBoxes.TryGetValue(kind, out above))
                {
                    // Offsets are validated even for unchecked categories, and for wall when the
                    // leader is off.
                    double value = Numeric(above.Text, 1, 100, "Leader offset for " + kind);
                    config.Above[kind] = value; saved[kind + "_above"] = value;
                }
            }
            // If every category is unchecked or has no symbols, this throws and nothing is saved.
            if (config.Types.Count == 0) throw new InvalidOperationException("Enable at least one tag category.");
            ElevationSettingsStore.Save(settingsPath, saved);
            return config;
        }

        /// <summary>
        /// Validation errors are shown in the status line instead of queuing.
        /// </summary>
        private void QueueRun()
        {
            try { Queue("run", ReadConfig()); }
            catch (Exception exception) { SetStatus(exception.Message); }
        }

        /// <summary>
        /// Nothing is queued while busy, after disposal, without an event and handler, or when the
        /// lifecycle state refuses. Request and config are set on the handler before Raise, so they
        /// are in place when it runs.
        /// </summary>
        private void Queue(string action, ElevationConfig config)
        {
            if (busy || IsDisposed || Handler == null || ExternalEvent == null ||
                !ElevationRuntimeLifecycle.State.TryQueue()) return;
            SetBusy(true); Handler.Request = action; Handler.Config = config; SetStatus("Waiting for Revit...");
            try
            {
                ExternalEventRequest request = ExternalEvent.Raise();
                // A rejected or failed Raise undoes everything: the handler fields are cleared,
                // the lifecycle is told, and the form leaves busy so the user can retry.
                if (request != ExternalEventRequest.Accepted)
                {
                    Handler.Request = null; Handler.Config = null;
                    ElevationRuntimeLifecycle.State.RequestRejected();
                    SetBusy(false); SetStatus("Revit did not accept the request. Finish the active command and retry.");
                }
            }
            catch (Exception exception)
            {
                Handler.Request = null; Handler.Config = null;
                ElevationRuntimeLifecycle.State.RequestRejected();
                SetBusy(false); SetStatus("Could not request a Revit action: " + exception.Message);
            }
        }

        /// <summary>
        /// While busy, closing is refused and turned into a cancel request.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs args)
        {
            if (!busy) return;
            cancelRequested = true; args.Cancel = true; SetStatus("Cancelling...");
        }

        /// <summary>
        /// Runs only if the close was not refused; it drops the document reference and notifies the
        /// lifecycle.
        /// </summary>
        private void OnClosed(object sender, FormClosedEventArgs args)
        { document = null; ElevationRuntimeLifecycle.WindowClosed(this); }
    }
}
