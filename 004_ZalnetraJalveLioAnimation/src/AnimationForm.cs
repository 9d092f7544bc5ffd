/*
 * Builds a settings grid, three side-by-side panes (keyframe list, affected-element grid, preview
 * image) and a row of action buttons. Each button only raises a parameterless event. A subscriber
 * reads the inputs back through the properties and pushes results in through the Set methods.
 * SetBusy switches between the normal buttons and Cancel while a request runs. Preview frames are
 * PNG paths that a UI timer steps through, sharing the frame index with ShowFrame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.Animation {
    /// <summary>
    /// The modeless Animation window. It only collects settings and raises requests; the controller
    /// does the Revit work and reports back through the Set methods.
    /// </summary>
    internal sealed class AnimationForm : Form {
        private readonly NumericUpDown time, duration, fps, width;
        private readonly ListBox keyframes;
        private readonly DataGridView affected;
        private readonly TextBox scenePath, outputPath, status;
        private readonly Button captureButton, selectButton, saveButton, loadButton, previewButton, exportButton, cancelButton;
        private readonly PictureBox preview;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so ShowFrame can set preview.Image
        /// directly from a tick.
        /// </summary>
        private readonly Timer player = new Timer();
        /// <summary>
        /// Replaced as a whole by ShowPreviewSequence; frame is the index into it of the image now
        /// shown.
        /// </summary>
        private List<string> frames = new List<string>();
        private int frame;

        /// <summary>
        /// Each stays null until subscribed; Raise skips a null event, so a click with no
        /// subscriber does nothing.
        /// </summary>
        internal event Action CaptureRequested;
        internal event Action PreviewRequested;
        internal event Action ExportRequested;
        internal event Action SelectAffectedRequested;
        internal event Action SaveRequested;
        internal event Action LoadRequested;
        internal event Action CancelRequested;

        internal AnimationForm() {
            Text = "ZENTANOR Animation 0.1.5";
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;

            // Four columns alternate 20 % and 30 % (20+30+20+30 = 100), giving two label/input
            // pairs per row at columns 0-1 and 2-3.
            TableLayoutPanel settings = new TableLayoutPanel { Dock = DockStyle.Top, Height = 150, ColumnCount = 4, RowCount = 4, Padding = new Padding(8) };
            for (int column = 0; column < 4; column++) {
                settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, column % 2 == 0 ? 20 : 30));
            }
            // Arguments are name, minimum, maximum, initial value, decimal places and increment;
            // for example, width starts at 1024, steps by 2 and stays within 64–8192.
            time = Number("time", 0, 3600, 0, 2, 0.5m);
            duration = Number("duration", 0, 3600, 5, 2, 1);
            fps = Number("fps", 1, 120, 30, 0, 1);
            width = Number("width", 64, 8192, 1024, 0, 2);
            scenePath = new TextBox { Name = "scenePath", Dock = DockStyle.Fill };
            outputPath = new TextBox { Name = "outputPath", Dock = DockStyle.Fill };
            Add(settings, "Keyframe time (s)", time, 0, 0);
            Add(settings, "Duration (s)", duration, 2, 0);
            Add(settings, "Frames per second", fps, 0, 1);
            Add(settings, "Export width (px)", width, 2, 1);
            Add(settings, "Scene file", scenePath, 0, 2);
            // The path rows hold a single pair, so the box spans input columns 1 to 3.
            settings.SetColumnSpan(scenePath, 3);
            Add(settings, "MP4 output", outputPath, 0, 3);
            settings.SetColumnSpan(outputPath, 3);

            keyframes = new ListBox { Name = "keyframes", Dock = DockStyle.Fill, IntegralHeight = false };
            affected = new DataGridView {
                Name = "affected", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            affected.Columns.Add("element", "Affected elements");
            preview = new PictureBox { Name = "preview", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            TableLayoutPanel lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 2, Padding = new Padding(8, 0, 8, 0) };
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            lists.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            lists.Controls.Add(new Label { Text = "Previous keyframe", Dock = DockStyle.Fill }, 0, 0);
            lists.Controls.Add(new Label { Text = "Changed in the last keyframe", Dock = DockStyle.Fill }, 1, 0);
            lists.Controls.Add(new Label { Text = "Preview", Dock = DockStyle.Fill }, 2, 0);
            lists.Controls.Add(keyframes, 0, 1);
            lists.Controls.Add(affected, 1, 1);
            lists.Controls.Add(preview, 2, 1);

            status = new TextBox { Name = "status", Dock = DockStyle.Bottom, Height = 48, Multiline = true, ReadOnly = true, TabStop = false };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(8, 4, 8, 4) };
            captureButton = AddButton(actions, "captureButton", "Add Keyframe", () => Raise(CaptureRequested));
            selectButton = AddButton(actions, "selectButton", "Select affected", () => Raise(SelectAffectedRequested));
            saveButton = AddButton(actions, "saveButton", "Save scene", () => Raise(SaveRequested));
            loadButton = AddButton(actions, "loadButton", "Load scene", () => Raise(LoadRequested));
            previewButton = AddButton(actions, "previewButton", "Preview", () => Raise(PreviewRequested));
            exportButton = AddButton(actions, "exportButton", "Export MP4", () => Raise(ExportRequested));
            cancelButton = AddButton(actions, "cancelButton", "Cancel", () => Raise(CancelRequested));

            // Docked controls added later claim their edge first, so actions takes the bottom with
            // status above it, settings takes the top, and lists, added first, fills what is left.
            Controls.Add(lists);
            Controls.Add(settings);
            Controls.Add(status);
            Controls.Add(actions);
            // Each tick asks for the next index; ShowFrame wraps it, so playback loops.
            player.Tick += delegate { ShowFrame(frame + 1); };
            // The form starts idle, with Cancel disabled.
            SetBusy(false);
        }

        internal double TimeSeconds { get { return (double)time.Value; } }
        internal double DurationSeconds { get { return (double)duration.Value; } }
        internal int Fps { get { return (int)fps.Value; } }
        internal int ExportWidth { get { return (int)width.Value; } }
        /// <summary>
        /// Surrounding spaces are removed; an empty box yields an empty string.
        /// </summary>
        internal string ScenePath { get { return scenePath.Text.Trim(); } }
        internal string OutputPath { get { return outputPath.Text.Trim(); } }

        /// <summary>The keyframe chosen as the start of the next change, 0 s when none is chosen.</summary>
        internal double PreviousTimeSeconds { get { return keyframes.SelectedItem == null ? 0 : ((Keyframe)keyframes.SelectedItem).Time; } }

        internal IEnumerable<int> SelectedAffectedIndices {
            // SelectedRows follows the order of selection, so indices are sorted ascending. ToList
            // takes a snapshot that later row changes cannot alter. The indices match the order of
            // the labels last given to SetAffected.
            get { return affected.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).OrderBy(index => index).ToList(); }
        }

        internal void SetBusy(bool busy) {
            foreach (Button button in new[] { captureButton, selectButton, saveButton, loadButton, previewButton, exportButton }) {
                button.Enabled = !busy;
            }
            // Cancel is always the opposite of the other six buttons.
            cancelButton.Enabled = busy;
        }

        internal void SetStatus(string text) { status.Text = text; }

        internal void SetAffected(IEnumerable<string> labels) {
            affected.Rows.Clear();
            foreach (string label in labels) {
                affected.Rows.Add(label);
            }
            // Without this the grid can start with a row selected, and SelectedAffectedIndices
            // would be non-empty before the user picks anything.
            affected.ClearSelection();
        }

        /// <summary>The latest keyframe is chosen as the previous one, ready for the next change.</summary>
        internal void SetKeyframes(IEnumerable<double> times) {
            keyframes.Items.Clear();
            foreach (double value in times) {
                keyframes.Items.Add(new Keyframe(value));
            }
            // With no keyframes this sets -1, which clears the selection, so PreviousTimeSeconds
            // falls back to 0.
            keyframes.SelectedIndex = keyframes.Items.Count - 1;
        }

        internal void SetSceneSettings(double durationSeconds, int framesPerSecond, int exportWidth, double timeSeconds) {
            // Setting Value outside Minimum..Maximum throws, so each value is clamped first: 240
            // fps becomes 120 and a width of 20000 becomes 8192.
            duration.Value = Clamp(duration, (decimal)durationSeconds);
            fps.Value = Clamp(fps, framesPerSecond);
            width.Value = Clamp(width, exportWidth);
            time.Value = Clamp(time, (decimal)timeSeconds);
        }

        /// <summary>Plays the preview frames in a loop at the given rate; each is read into memory, so the files stay free.</summary>
        internal void ShowPreviewSequence(IEnumerable<string> paths, int framesPerSecond) {
            // The old loop stops first; with zero or one frame it stays stopped, and zero frames
            // leave the current image unchanged.
            player.Stop();
            frames = paths.ToList();
            ShowFrame(0);
            if (frames.Count > 1) {
                // Integer milliseconds per frame: 30 fps gives 1000 / 30 = 33 ms and 120 fps gives
                // 8 ms. The inner Max avoids dividing by zero; the outer keeps the interval at
                // least 1.
                player.Interval = Math.Max(1, 1000 / Math.Max(1, framesPerSecond));
                player.Start();
            }
        }

        private void ShowFrame(int index) {
            if (frames.Count == 0) {
                return;
            }
            // Wraps the index: with 151 frames, index 151 becomes 0.
            frame = index % frames.Count;
            // The old image is kept until its replacement is assigned and only then disposed, so
            // the box never holds a disposed image.
            Image previous = preview.Image;
            using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(frames[frame]))) {
                preview.Image = new Bitmap(stream);
            }
            if (previous != null) {
                previous.Dispose();
            }
        }

        /// <summary>
        /// The timer and the last preview image are not in the Controls collection that the base
        /// class disposes, so they are released here.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                player.Dispose();
                if (preview.Image != null) {
                    preview.Image.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private static void Raise(Action request) {
            if (request != null) {
                request();
            }
        }

        private static decimal Clamp(NumericUpDown box, decimal value) {
            // Keeps a value inside a box's own range: for the width box, 32 becomes 64 and 10000
            // becomes 8192.
            return Math.Max(box.Minimum, Math.Min(box.Maximum, value));
        }

        private static NumericUpDown Number(string name, decimal minimum, decimal maximum, decimal value, int decimals, decimal increment) {
            return new NumericUpDown {
                Name = name, Dock = DockStyle.Fill, Minimum = minimum, Maximum = maximum, Value = value, DecimalPlaces = decimals, Increment = increment
            };
        }

        private static void Add(TableLayoutPanel panel, string text, Control input, int column, int row) {
            panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, column, row);
            // The label goes in the given column and its input in the next one.
            panel.Controls.Add(input, column + 1, row);
        }

        private static Button AddButton(FlowLayoutPanel panel, string name, string text, Action click) {
            Button button = new Button { Name = name, Text = text, AutoSize = true };
            // The lambdas passed in read the event field only when clicked, so handlers subscribed
            // after construction are still called.
            button.Click += delegate { click(); };
            panel.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// The list box shows each item through ToString, and PreviousTimeSeconds casts the
        /// selected item back to read Time.
        /// </summary>
        private sealed class Keyframe {
            internal readonly double Time;
            internal Keyframe(double time) { Time = time; }
            /// <summary>
            /// Rounds to at most three decimals and drops trailing zeros, with a dot in any
            /// culture: 2.5 shows "2.5 s", 3 shows "3 s" and 1.23456 shows "1.235 s".
            /// </summary>
            public override string ToString() { return Time.ToString("0.###", CultureInfo.InvariantCulture) + " s"; }
        }
    }
}
