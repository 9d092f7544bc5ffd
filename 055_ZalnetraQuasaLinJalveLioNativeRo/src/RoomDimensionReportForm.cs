/*
 * Shows the outcome of a batch run: a one-line summary, one grid row per room record, and a
 * details box that lists the selected room's side measurements. Selecting a row calls
 * ShowSelected, which uses the row's Tag to find the record and rebuild the details text. The Open
 * report button hands the saved report file to the shell and is disabled when no path was
 * supplied.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB.Architecture;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    internal sealed class RoomDimensionReportForm : Form
    {
        private readonly RoomBatchResult result;
        private readonly string reportPath;
        private readonly DataGridView table = new DataGridView();
        private readonly TextBox details = new TextBox();

        internal RoomDimensionReportForm(RoomBatchResult result, bool created,
            string reportPath, string reportError)
        {
            this.result = result;
            this.reportPath = reportPath;
            ClientSize = new Size(820, 610);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this,
                "Room Dimensions report | 0.1.8");

            TableLayoutPanel layout = new TableLayoutPanel {
                Left = 28, Top = 64, Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom |
                    AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1, RowCount = 5,
                BackColor = ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 136f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));

            Label title = new Label {
                Text = "Room Dimensions | 0.1.8",
                AutoSize = true, ForeColor = ZalnetraUi.TextPrimary
            };
            ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, 0);
            // Counts every record, including failed and skipped rooms, against all created
            // dimension ids, for example "Created 5 rooms | 12 dimensions"; the created flag only
            // picks the verb.
            layout.Controls.Add(new Label {
                    Text = (created ? "Created " : "Analyzed ") +
                        result.Records.Count + " rooms | " +
                        result.CreatedIds.Count + " dimensions" +
                        (result.Cancelled ? " | Cancelled; changes restored" : "") +
                        (reportError == null ? "" : " | " + reportError),
                    AutoSize = true,
                    ForeColor = ZalnetraUi.TextPrimary
                }, 0, 1);
            table.Dock = DockStyle.Fill;
            table.ReadOnly = true;
            table.AllowUserToAddRows = false;
            table.AllowUserToDeleteRows = false;
            table.RowHeadersVisible = false;
            table.MultiSelect = false;
            table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            table.BackgroundColor = ZalnetraUi.InputBackground;
            table.ForeColor = ZalnetraUi.TextPrimary;
            table.DefaultCellStyle.BackColor = ZalnetraUi.InputBackground;
            table.DefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            table.DefaultCellStyle.SelectionBackColor = ZalnetraUi.Accent;
            table.DefaultCellStyle.SelectionForeColor = ZalnetraUi.WindowBackground;
            table.ColumnHeadersDefaultCellStyle.BackColor =
                ZalnetraUi.RaisedBackground;
            table.ColumnHeadersDefaultCellStyle.ForeColor = ZalnetraUi.TextPrimary;
            table.EnableHeadersVisualStyles = false;
            table.Columns.Add("room", "Room");
            table.Columns.Add("status", "Status");
            table.Columns.Add("count", "Dimensions");
            table.Columns.Add("message", "Message");
            table.Columns[0].FillWeight = 18f;
            table.Columns[1].FillWeight = 15f;
            table.Columns[2].FillWeight = 12f;
            table.Columns[3].FillWeight = 55f;
            // Each row keeps its record's index in its Tag, so ShowSelected finds the record after
            // the user sorts the grid.
            foreach (RoomBatchRecord record in result.Records)
            {
                int row = table.Rows.Add(record.Room.Number + " | " + record.Room.Name,
                    record.Status, record.DimensionCount, record.Message);
                table.Rows[row].Tag = row;
            }
            table.SelectionChanged += delegate(object sender, EventArgs args) {
                ShowSelected();
            };
            layout.Controls.Add(table, 0, 2);
            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Vertical;
            details.BackColor = ZalnetraUi.InputBackground;
            details.ForeColor = ZalnetraUi.TextPrimary;
            layout.Controls.Add(details, 0, 3);
            // Right-to-left flow puts the first control added, Close, at the right edge, with Open
            // report to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            Button close = new Button {
                Text = "Close", Width = 120, Height = 32,
                BackColor = ZalnetraUi.RaisedBackground,
                ForeColor = ZalnetraUi.TextPrimary
            };
            close.Click += delegate(object sender, EventArgs args) { Close(); };
            Button openReport = new Button {
                Text = "Open report", Width = 120, Height = 32,
                Enabled = reportPath != null,
                BackColor = ZalnetraUi.RaisedBackground,
                ForeColor = ZalnetraUi.TextPrimary
            };
            openReport.Click += delegate(object sender, EventArgs args) {
                // Shell execution opens the file with its associated program; any failure is shown
                // in a message box rather than thrown.
                try { Process.Start(new ProcessStartInfo(reportPath)
                    { UseShellExecute = true }); }
                catch (Exception exception)
                {
                    ZalnetraUi.ShowMessage(this,
                        "Room Dimensions | 0.1.8", "Open report",
                        exception.Message, MessageBoxIcon.Error);
                }
            };
            buttons.Controls.Add(close);
            buttons.Controls.Add(openReport);
            layout.Controls.Add(buttons, 0, 4);
            Controls.Add(layout);
            ZalnetraUi.ApplyFonts(this);
            // The first row is selected and ShowSelected is then called directly, so the details
            // box is filled, or cleared for an empty grid, even if no selection event fired.
            if (table.Rows.Count > 0) table.Rows[0].Selected = true;
            ShowSelected();
        }

        /// <summary>
        /// Fills the details box with the record's message followed by one line per planned side.
        /// The side total and the chain pieces are converted from feet to millimetres with 304.8
        /// and printed with three decimals.
        /// </summary>
        private void ShowSelected()
        {
            if (table.SelectedRows.Count == 0)
            {
                details.Text = "";
                return;
            }
            int index = (int)table.SelectedRows[0].Tag;
            // A Tag outside the record range leaves the details text unchanged.
            if (index < 0 || index >= result.Records.Count) return;
            RoomBatchRecord record = result.Records[index];
            StringBuilder text = new StringBuilder();
            text.AppendLine(record.Message);
            if (record.Plan != null)
            {
                foreach (RoomSidePlan side in record.Plan.Sides)
                {
                    text.Append(side.Edge.Key).Append(" | ")
                        .Append((side.Edge.Length * 304.8)
                            .ToString("F3")).Append(" mm | ");
                    // Each segment is the gap between neighbouring positions; for example,
                    // positions 0, 1 and 3.5 feet print "304.800 + 762.000". A side with fewer
                    // than two positions prints no segments.
                    for (int index2 = 0; index2 + 1 < side.Positions.Length;
                            index2++)
                    {
                        if (index2 > 0) text.Append(" + ");
                        text.Append(((side.Positions[index2 + 1] -
                            side.Positions[index2]) * 304.8)
                            .ToString("F3"));
                    }
                    text.AppendLine(" mm");
                }
            }
            details.Text = text.ToString();
        }
    }
}
