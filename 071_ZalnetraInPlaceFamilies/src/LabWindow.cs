/*
 * Builds a tool window with a read-only report text box filling the top and a row of five buttons
 * along the bottom. Only Close is wired here; it closes the form and also serves as the Escape-key
 * cancel button. The other buttons and Report are public, so callers attach handlers and write
 * output. Two Layout handlers keep the geometry exact: one turns the button row into pixel
 * columns, the other places the panel under a header control when the form has one. Busy toggles
 * the action buttons and the wait cursor around work.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.InPlaceFamilies
{
    public sealed class LabWindow : Form
    {
        public readonly TextBox Report = new TextBox();
        public readonly Button Audit = new Button { Text = "Inspect" };
        public readonly Button Trial = new Button { Text = "Verify Pair" };
        public readonly Button Review = new Button { Text = "Create Review" };
        public readonly Button Folder = new Button { Text = "Reports Folder" };
        public readonly Button ExitButton = new Button { Text = "Close" };

        public LabWindow()
        {
            ClientSize = new Size(760, 580);
            MinimumSize = new Size(720, 440);
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "InPlace Families | Review 0.1.11");

            // The bottom row is fixed at 48 pixels for the buttons, and the top row takes the rest
            // for the report.
            var layout = new TableLayoutPanel
            {
                Location = new Point(1, 0),
                Size = new Size(ClientSize.Width - 2, ClientSize.Height - 48 - 2),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Padding = new Padding(28),
                ColumnCount = 1,
                RowCount = 2,
                BackColor = ZalnetraUi.PanelBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            Report.Multiline = true;
            Report.ReadOnly = true;
            Report.ScrollBars = ScrollBars.Both;
            Report.WordWrap = false;
            Report.Dock = DockStyle.Fill;
            Report.Margin = Padding.Empty;
            Report.BackColor = ZalnetraUi.InputBackground;
            Report.ForeColor = ZalnetraUi.TextPrimary;

            // Nine columns: five button columns alternate with four fixed 8-pixel gaps, so button
            // i sits in column i * 2.
            var actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 9,
                RowCount = 1,
                Margin = Padding.Empty
            };
            actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var buttons = new[] { Audit, Trial, Review, Folder, ExitButton };
            for (int index = 0; index < buttons.Length; ++index)
            {
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
                if (index < buttons.Length - 1)
                    actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
                buttons[index].Dock = DockStyle.Fill;
                buttons[index].Margin = new Padding(0, 12, 0, 0);
                actions.Controls.Add(buttons[index], index * 2, 0);
            }
            // Percent columns are replaced with exact pixel widths so the five buttons share the
            // space evenly. Example: a width of 700 leaves 700 − 4 × 8 = 668, and 668 / 5 = 133
            // remainder 3, so the first three buttons get 134 and the last two 133, totalling 668.
            // A value is written only when it differs.
            actions.Layout += (sender, e) =>
            {
                // Column 1 is the first gap, and all gaps share its width.
                int gapWidth = (int)actions.ColumnStyles[1].Width;
                int buttonWidth = System.Math.Max(0, actions.ClientSize.Width - gapWidth * (buttons.Length - 1));
                for (int index = 0; index < buttons.Length; ++index)
                {
                    var column = actions.ColumnStyles[index * 2];
                    int width = buttonWidth / buttons.Length + (index < buttonWidth % buttons.Length ? 1 : 0);
                    if (column.SizeType != SizeType.Absolute) column.SizeType = SizeType.Absolute;
                    if (column.Width != width) column.Width = width;
                }
            };
            ExitButton.Click += delegate { Close(); };
            CancelButton = ExitButton;

            layout.Controls.Add(Report, 0, 0);
            layout.Controls.Add(actions, 0, 1);
            Controls.Add(layout);
            layout.BringToFront();
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.UseMonochromeText(this);
            ActiveControl = Audit;
            // When a control with the header key exists, the panel is placed just below it. The
            // header's left offset serves as the left, right and bottom margin, and every
            // dimension is clamped to at least 1.
            Layout += delegate
            {
                var header = Controls["__zentanorHeader"];
                if (header == null) return;
                int left = System.Math.Max(1, header.Left);
                Rectangle bounds = new Rectangle(left, header.Bottom,
                    System.Math.Max(1, ClientSize.Width - left * 2),
                    System.Math.Max(1, ClientSize.Height - header.Bottom - left));
                if (layout.Bounds != bounds) layout.Bounds = bounds;
            };
        }

        /// <summary>
        /// Close stays enabled while busy, so the window can still be dismissed.
        /// </summary>
        public void Busy(bool value)
        {
            Audit.Enabled = Trial.Enabled = Review.Enabled = Folder.Enabled = !value;
            UseWaitCursor = value;
        }
    }
}
