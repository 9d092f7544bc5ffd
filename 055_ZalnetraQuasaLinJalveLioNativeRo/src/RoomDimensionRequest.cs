/*
 * Holds the types that pass data between the settings dialog, the room list and a running batch.
 * RoomDimensionRequest carries the dialog's choices, and RoomListItem wraps a room for display in
 * a list box. RoomProgressForm shows progress, and its UpdateProgress method fits the batch's
 * progress callback of phase, completed and total, returning true once the user has asked to
 * cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomDimensionRequest
    {
        internal ViewPlan View;
        internal DimensionType DimensionType;
        internal RoomSelectionScope Scope;
        /// <summary>
        /// Filled only for the List scope; for the other scopes the dialog leaves it empty.
        /// </summary>
        internal List<Room> ListedRooms;
        internal RoomDimensionSettings Settings;
        internal bool Create;
        internal bool Replace;
    }

    internal sealed class RoomListItem
    {
        internal readonly Room Room;
        internal RoomListItem(Room room) { Room = room; }
        /// <summary>
        /// The list box displays items with ToString, so this controls each room's text in the
        /// list.
        /// </summary>
        public override string ToString()
        {
            return Room.Number + " | " + Room.Name;
        }
    }

    internal sealed class RoomProgressForm : Form
    {
        /// <summary>
        /// Once set it stays true, so every later UpdateProgress call also reports cancellation.
        /// </summary>
        private bool cancellationRequested;
        private readonly Label stage = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button cancel = new Button();

        internal RoomProgressForm()
        {
            ClientSize = new Size(520, 226);
            MinimumSize = new Size(440, 226);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this,
                "Room Dimensions | 0.1.8");
            TableLayoutPanel layout = new TableLayoutPanel {
                Left = 28, Top = 64, Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom |
                    AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1, RowCount = 4,
                BackColor = ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Label title = new Label {
                Text = "Room Dimensions | 0.1.8",
                AutoSize = true, ForeColor = ZalnetraUi.TextPrimary
            };
            ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, 0);
            stage.Dock = DockStyle.Fill;
            stage.ForeColor = ZalnetraUi.TextPrimary;
            layout.Controls.Add(stage, 0, 1);
            bar.Dock = DockStyle.Fill;
            bar.Maximum = 100;
            layout.Controls.Add(bar, 0, 2);
            cancel.Text = "Cancel";
            cancel.Width = 120;
            cancel.Dock = DockStyle.Right;
            cancel.BackColor = ZalnetraUi.RaisedBackground;
            cancel.ForeColor = ZalnetraUi.TextPrimary;
            cancel.Click += delegate(object sender, EventArgs args) {
                RequestCancel();
            };
            layout.Controls.Add(cancel, 0, 3);
            Controls.Add(layout);
            ZalnetraUi.ApplyFonts(this);
            // While the form is visible, a user close is turned into a cancel request and the
            // close is refused, so the window stays until the batch finishes; once hidden, closing
            // goes ahead.
            FormClosing += delegate(object sender, FormClosingEventArgs args) {
                if (Visible && args.CloseReason == CloseReason.UserClosing)
                {
                    RequestCancel();
                    args.Cancel = true;
                }
            };
        }

        /// <summary>
        /// Disabling the button makes repeated clicks do nothing, and the stage text shows the
        /// request until the next progress update replaces it.
        /// </summary>
        private void RequestCancel()
        {
            cancellationRequested = true;
            cancel.Enabled = false;
            stage.Text = "Cancelling and restoring the batch...";
        }

        internal bool UpdateProgress(string phase, int completed, int total)
        {
            stage.Text = phase + " " + completed + " / " + total;
            // Integer percentage, capped at 100; for example 3 of 8 gives 300 / 8 = 37, and a
            // total of zero or less shows 0.
            bar.Value = total <= 0 ? 0
                : Math.Min(100, completed * 100 / total);
            // Pumps pending window messages so Cancel clicks and repaints are handled while the
            // batch runs on the same thread between progress calls.
            Application.DoEvents();
            return cancellationRequested;
        }
    }
}
