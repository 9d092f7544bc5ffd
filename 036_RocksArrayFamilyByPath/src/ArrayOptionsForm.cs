/*
 * A WinForms dialog collects settings for arraying an element along a path and tells its owner
 * when the user asks for a selection or a run. Menu items and the Run button go through Raise,
 * which records the kind of request in SelectionRequest and fires RequestRaised; the owner then
 * reads Options, reports the chosen element and path back through SetSelectionText, and wraps long
 * work in SetBusy. While busy, the inputs are disabled, requests are ignored and the form cannot
 * be closed. A custom check box toggles only when its box, not its text, is clicked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal class ArrayOptionsForm : Form
    {
        private readonly TextBox selectedElementTextBox;
        private readonly TextBox selectedPathTextBox;
        private readonly RadioButton byCountRadioButton;
        private readonly RadioButton byDistanceRadioButton;
        private readonly NumericUpDown countInput;
        private readonly NumericUpDown distanceInput;
        private readonly NumericUpDown rotationInput;
        private readonly CheckBox removeFirstCheckBox;
        private readonly CheckBox removeLastCheckBox;
        private readonly CheckBox alignToPathCheckBox;
        private readonly CheckBox copyParametersCheckBox;
        /// <summary>
        /// Holds the scrollable settings area; ConfigureViewport later moves every input into a
        /// docked body panel inside it.
        /// </summary>
        private readonly Panel content;
        /// <summary>
        /// Not readonly because it is created in ConfigureViewport, after the constructor has added
        /// the buttons to content.
        /// </summary>
        private Panel actions;
        private readonly ContextMenuStrip sourceMenu;
        private readonly ContextMenuStrip pathMenu;

        public event EventHandler RequestRaised;
        public ArraySelectionRequest SelectionRequest { get; private set; }
        public bool IsBusy { get; private set; }
        /// <summary>
        /// Builds a new ArrayOptions from the current inputs on every read, so callers get a
        /// snapshot and not a live object.
        /// </summary>
        public ArrayOptions Options => CreateOptionsFromInputs();

        public ArrayOptionsForm(ArrayOptions savedOptions)
        {
            ClientSize = new Size(560, 488);
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = true;
            ZalnetraUi.ConfigureToolForm(this, "Array By Path", true);

            content = new Panel
            {
                Left = 28,
                Top = 28,
                Width = 504,
                Height = 432,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(content);

            var title = new Label { Text = "Array By Path", Width = 504, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(title);

            // Menu labels and request values are paired by index; SelectionMenu expects both
            // arrays to have the same length.
            sourceMenu = SelectionMenu(new[] { "Pick element", "Use current selection", "Pick by area" }, new[] { ArraySelectionRequest.SourceElement, ArraySelectionRequest.SourceCurrent, ArraySelectionRequest.SourceArea });
            pathMenu = SelectionMenu(new[] { "Pick one line or curve", "Pick connected chain", "Use current selection", "Pick by area" }, new[] { ArraySelectionRequest.PathElement, ArraySelectionRequest.PathChain, ArraySelectionRequest.PathCurrent, ArraySelectionRequest.PathArea });

            AddLabel("Element to array", 40);
            var sourceButton = AddButton("Select Element", 148, 40, 132);
            sourceButton.Click += (sender, args) => sourceMenu.Show(sourceButton, new Point(0, sourceButton.Height));
            selectedElementTextBox = SelectionText(288, 40, "No element selected");

            AddLabel("Array path", 80);
            var pathButton = AddButton("Select Path", 148, 80, 132);
            pathButton.Click += (sender, args) => pathMenu.Show(pathButton, new Point(0, pathButton.Height));
            selectedPathTextBox = SelectionText(288, 80, "No path selected");

            AddLabel("Array method", 128);
            byCountRadioButton = new RadioButton { Left = 148, Top = 128, Width = 104, Height = 32, Text = "By count", Checked = true };
            byDistanceRadioButton = new RadioButton { Left = 260, Top = 128, Width = 128, Height = 32, Text = "By distance" };
            content.Controls.Add(byCountRadioButton);
            content.Controls.Add(byDistanceRadioButton);
            // Count is a whole number from 1 to 10000 and starts at 10.
            AddLabel("Count", 168); countInput = Number(168, 1, 10000, 10, 0);
            AddLabel("Distance (mm)", 208); distanceInput = Number(208, 1, 1000000, 1000, 2);
            AddLabel("Rotation degrees", 248); rotationInput = Number(248, -360, 360, 0, 2);
            byCountRadioButton.CheckedChanged += OnMethodChanged;
            byDistanceRadioButton.CheckedChanged += OnMethodChanged;

            alignToPathCheckBox = Check("Align element direction to path", 288, true);
            copyParametersCheckBox = Check("Preserve writable parameters where possible", 320, true);
            removeFirstCheckBox = Check("Remove first item", 352, false);
            // Narrowed and not anchored right so it does not stretch over "Remove last item",
            // which shares the row at top 352.
            removeFirstCheckBox.Width = 240;
            removeFirstCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            removeLastCheckBox = Check("Remove last item", 352, false);
            removeLastCheckBox.Left = 248;
            removeLastCheckBox.Width = 256;

            var runButton = AddButton("Run", 312, 400, 92);
            var cancelButton = AddButton("Cancel", 412, 400, 92);
            runButton.Anchor = cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            runButton.Click += (sender, args) => Raise(ArraySelectionRequest.Run);
            cancelButton.Click += (sender, args) => Close();
            AcceptButton = runButton;
            CancelButton = cancelButton;
            ApplySavedOptions(savedOptions);
            // Called directly because ApplySavedOptions may leave the radio buttons unchanged, and
            // then no CheckedChanged event would sync the enabled state of the count and distance
            // inputs.
            OnMethodChanged(this, EventArgs.Empty);

            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleToolTitle(title);
            // Must run before ConfigureViewport, which looks up the footer by the name
            // "versionFooter" to place the action row.
            ZalnetraUi.AddVersionFooter(this, ToolReleaseCatalog.ArrayByPath);
            ConfigureViewport(384, runButton, cancelButton);
            // Blocks closing while SetBusy(true) is in effect, so the form cannot close during a
            // run.
            FormClosing += (sender, args) => { if (IsBusy) args.Cancel = true; };
            // The menus are never added to Controls, so they are disposed here when the form
            // closes.
            FormClosed += (sender, args) => { sourceMenu.Dispose(); pathMenu.Dispose(); };
        }

        private void ConfigureViewport(int bodyHeight, Button first, Button second)
        {
            var body = new Panel { Width = content.Width, Height = bodyHeight, Dock = DockStyle.Top, Margin = Padding.Empty };
            // Children are copied to an array first because moving them out of content.Controls
            // while enumerating it would change the collection mid-loop.
            var controls = new Control[content.Controls.Count];
            content.Controls.CopyTo(controls, 0);
            foreach (var control in controls)
            {
                if (control != first && control != second) { content.Controls.Remove(control); body.Controls.Add(control); }
            }
            // The action row sits 60 pixels above the footer. With the 488-pixel client height,
            // its Top is 428 minus the footer height, and it stays pinned to the bottom on resize.
            actions = new Panel
            {
                Left = 28,
                Width = ClientSize.Width - 56,
                Height = 32,
                Top = ClientSize.Height - Controls["versionFooter"].Height - 60,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            first.Top = second.Top = 0; first.Anchor = second.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            content.Controls.Remove(first); content.Controls.Remove(second);
            actions.Controls.Add(first); actions.Controls.Add(second);
            Controls.Add(actions);
            // content ends 16 pixels above the action row and scrolls, with a minimum scroll
            // height of bodyHeight (384), so the inputs stay reachable when the form is shrunk.
            content.Height = actions.Top - content.Top - 16;
            content.AutoScroll = true;
            content.Controls.Add(body);
            content.AutoScrollMinSize = new Size(0, bodyHeight);
            MinimumSize = new Size(560, 400);
        }

        public void SetSelectionText(string source, string path)
        {
            selectedElementTextBox.Text = source;
            selectedPathTextBox.Text = path;
        }

        /// <summary>
        /// Disables both the inputs and the Run/Cancel row; actions exists only after the
        /// constructor has run ConfigureViewport.
        /// </summary>
        public void SetBusy(bool busy)
        {
            IsBusy = busy;
            content.Enabled = !busy;
            actions.Enabled = !busy;
        }

        private void Raise(ArraySelectionRequest request)
        {
            // Requests raised while busy are dropped, so handlers never see a second request
            // during a run.
            if (IsBusy) return;
            // Set before the event fires because handlers read SelectionRequest to learn which
            // button or menu item triggered it.
            SelectionRequest = request;
            RequestRaised?.Invoke(this, EventArgs.Empty);
        }

        private ContextMenuStrip SelectionMenu(string[] names, ArraySelectionRequest[] requests)
        {
            var result = new ContextMenuStrip { BackColor = ZalnetraUi.InputBackground, ForeColor = ZalnetraUi.TextPrimary, Font = ZalnetraUi.CreateTextFont(11, FontStyle.Regular) };
            for (var index = 0; index < names.Length; index++)
            {
                // Copied into a loop-local variable so each menu item's lambda captures its own
                // request value.
                var request = requests[index];
                result.Items.Add(names[index], null, (sender, args) => Raise(request));
            }
            return result;
        }

        private void OnMethodChanged(object sender, EventArgs e)
        {
            // Only the input for the chosen method is editable, but CreateOptionsFromInputs still
            // reads both values.
            countInput.Enabled = byCountRadioButton.Checked;
            distanceInput.Enabled = byDistanceRadioButton.Checked;
        }

        private ArrayOptions CreateOptionsFromInputs()
        {
            return new ArrayOptions
            {
                Method = byCountRadioButton.Checked ? ArrayMethod.ByCount : ArrayMethod.ByDistance,
                Count = decimal.ToInt32(countInput.Value),
                DistanceMillimeters = decimal.ToDouble(distanceInput.Value),
                RotationDegrees = decimal.ToDouble(rotationInput.Value),
                RemoveFirst = removeFirstCheckBox.Checked,
                RemoveLast = removeLastCheckBox.Checked,
                AlignToPath = alignToPathCheckBox.Checked,
                CopyInstanceParameters = copyParametersCheckBox.Checked
            };
        }

        private void ApplySavedOptions(ArrayOptions value)
        {
            if (value is null) return;
            // A Method matching neither value leaves both buttons unchecked.
            byCountRadioButton.Checked = value.Method == ArrayMethod.ByCount;
            byDistanceRadioButton.Checked = value.Method == ArrayMethod.ByDistance;
            // Saved values are clamped into each input's range first, because setting
            // NumericUpDown.Value outside Minimum to Maximum throws. For example, a saved Count of
            // 0 becomes 1 and a rotation of 400 becomes 360.
            countInput.Value = Clamp(value.Count, countInput);
            distanceInput.Value = Clamp(value.DistanceMillimeters, distanceInput);
            rotationInput.Value = Clamp(value.RotationDegrees, rotationInput);
            removeFirstCheckBox.Checked = value.RemoveFirst;
            removeLastCheckBox.Checked = value.RemoveLast;
            alignToPathCheckBox.Checked = value.AlignToPath;
            copyParametersCheckBox.Checked = value.CopyInstanceParameters;
        }

        private static decimal Clamp(double value, NumericUpDown input)
        {
            // The int Count arrives here widened to double. A NaN or a value outside decimal's
            // range makes the cast throw OverflowException before clamping.
            return Math.Min(input.Maximum, Math.Max(input.Minimum, (decimal)value));
        }

        private void AddLabel(string text, int top)
        {
            // No Left is set, so labels sit at x = 0 in a 140-pixel column, and inputs start at x
            // = 148.
            content.Controls.Add(new Label { Text = text, Top = top, Width = 140, Height = 32, TextAlign = ContentAlignment.MiddleLeft });
        }

        private Button AddButton(string text, int left, int top, int width)
        {
            var result = new Button { Text = text, Left = left, Top = top, Width = width, Height = 32 };
            content.Controls.Add(result);
            return result;
        }

        private TextBox SelectionText(int left, int top, string text)
        {
            // The 4-pixel offset roughly centres the text box within the 32-pixel row shared with
            // its label and button.
            var result = new TextBox { Left = left, Top = top + 4, Width = 216, ReadOnly = true, Text = text, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(result);
            return result;
        }

        private NumericUpDown Number(int top, decimal min, decimal max, decimal value, int decimals)
        {
            // Object initializers assign in order, so Minimum and Maximum are set before Value.
            // NumericUpDown's default Maximum is 100, so the distance default of 1000 would throw
            // if Value came first.
            var result = new NumericUpDown { Left = 148, Top = top + 4, Width = 356, Minimum = min, Maximum = max, Value = value, DecimalPlaces = decimals, ThousandsSeparator = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(result);
            return result;
        }

        private CheckBox Check(string text, int top, bool value)
        {
            // Every check box is created as an ArrayGlyphCheckBox, so only its glyph responds to
            // mouse clicks.
            var result = new ArrayGlyphCheckBox { Text = text, Top = top, Width = 504, Height = 24, Checked = value, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            content.Controls.Add(result);
            return result;
        }

    }

    internal sealed class ArrayGlyphCheckBox : CheckBox
    {
        /// <summary>
        /// Records whether the current left press began on the glyph; a toggle needs both press and
        /// release there.
        /// </summary>
        private bool pressedGlyph;

        public ArrayGlyphCheckBox()
        {
            // Turns off the built-in toggle so the overrides below alone decide when Checked
            // changes.
            AutoCheck = false;
        }

        private bool IsGlyph(Point point)
        {
            using (var graphics = CreateGraphics())
            {
                var glyph = CheckBoxRenderer.GetGlyphSize(graphics, System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                // The glyph box sits at the left edge, vertically centred. For a 13-pixel glyph in
                // the 24-pixel-high control, it spans x 0 to 13 and y 5 to 18 (integer (24 - 13) /
                // 2 = 5).
                return new Rectangle(0, (Height - glyph.Height) / 2, glyph.Width, glyph.Height).Contains(point);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            pressedGlyph = e.Button == MouseButtons.Left && IsGlyph(e.Location);
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Computed before the flag is reset. A press that started on the text, or a drag off
            // the glyph before release, does not toggle.
            var activate = pressedGlyph && e.Button == MouseButtons.Left && IsGlyph(e.Location);
            pressedGlyph = false;
            base.OnMouseUp(e);
            // Toggled after base.OnMouseUp so the base mouse handling completes before Checked
            // changes.
            if (activate) Checked = !Checked;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space)
            {
                // Space toggles on key down; SuppressKeyPress stops the key from also reaching the
                // base control's key-press handling.
                Checked = !Checked;
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
