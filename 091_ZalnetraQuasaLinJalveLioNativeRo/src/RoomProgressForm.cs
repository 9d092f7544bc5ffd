/*
 * Shows a modal-free progress window for a long batch that runs on the UI thread. The caller
 * repeatedly calls UpdateProgress with a phase name and counts; each call updates the label and
 * bar, pumps pending window messages so clicks get handled, and returns whether cancellation was
 * asked for. The Cancel button or a user close only sets a flag that the caller must poll; the
 * form never stops the work itself.
 */
using System;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomProgressForm : Form
    {
        private readonly Label stage = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button cancel = new Button();
        /// <summary>
        /// Set by RequestCancel and never reset, so once true every later UpdateProgress returns
        /// true.
        /// </summary>
        private bool cancellationRequested;

        internal RoomProgressForm()
        {
            ClientSize = new System.Drawing.Size(520, 226);
            MinimumSize = new System.Drawing.Size(440, 226);
            StartPosition = FormStartPosition.CenterScreen;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Room Dimensions | 0.1.8");
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Left = 28,
                Top = 64,
                Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Label title = new Label
            {
                Text = "Room Dimensions | 0.1.8",
                AutoSize = true,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, 0);
            stage.Dock = DockStyle.Fill;
            stage.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            layout.Controls.Add(stage, 0, 1);
            bar.Dock = DockStyle.Fill;
            bar.Maximum = 100;
            layout.Controls.Add(bar, 0, 2);
            cancel.Text = "Cancel";
            cancel.Width = 120;
            cancel.Dock = DockStyle.Right;
            cancel.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;
            cancel.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            cancel.Click += delegate { RequestCancel(); };
            layout.Controls.Add(cancel, 0, 3);
            Controls.Add(layout);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);

            // While the form is visible, a user close is turned into a cancel request and the
            // close is refused; it only goes through when the form is hidden or the close reason
            // is different.
            FormClosing += delegate(object sender, FormClosingEventArgs args)
            {
                if (Visible && args.CloseReason == CloseReason.UserClosing)
                {
                    RequestCancel();
                    args.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Disabling the button makes repeated clicks have no further effect; the stage text is
        /// overwritten again by the next UpdateProgress call.
        /// </summary>
        private void RequestCancel()
        {
            cancellationRequested = true;
            cancel.Enabled = false;
            stage.Text = "Cancelling and restoring the batch...";
        }

        internal bool UpdateProgress(string phase, int completed, int total)
        {
            stage.Text = phase + " " + completed.ToString() + " / " + total.ToString();
            // Integer percentage: completed 3 of total 8 gives 300 / 8 = 37; a total of zero or
            // less shows 0, and Math.Min caps the value at the bar's maximum of 100.
            bar.Value = total <= 0 ? 0 : Math.Min(100, completed * 100 / total);
            // Processing queued messages here is what lets a Cancel click or close attempt reach
            // the handlers while the caller's loop is busy.
            Application.DoEvents();
            return cancellationRequested;
        }
    }
}
