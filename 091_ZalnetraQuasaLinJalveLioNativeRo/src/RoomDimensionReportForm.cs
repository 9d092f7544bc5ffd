/*
 * Shows the outcome of a room dimension batch in a window. The constructor builds a five-row
 * layout: title, a summary line, a read-only grid with one row per RoomBatchRecord, a details box
 * and the buttons. Selecting a grid row calls ShowSelected, which looks the record up through the
 * row's Tag and lists each planned side with its length and segment lengths in millimetres. The
 * form reads the RoomBatchResult passed in and never changes it; the report path only enables and
 * feeds the Open report button.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.JalveLioNative.RoomDimensions
{
    /// <summary>
    /// Both fields are set once in the constructor and are later read by ShowSelected and the Open
    /// report handler.
    /// </summary>
    internal sealed class RoomDimensionReportForm : Form
    {
        private readonly RoomBatchResult result;
        private readonly string reportPath;
        private readonly DataGridView table = new DataGridView();
        private readonly TextBox details = new TextBox();

        internal RoomDimensionReportForm(RoomBatchResult result, bool created, string reportPath, string reportError)
        {
            this.result = result;
            this.reportPath = reportPath;
            ClientSize = new System.Drawing.Size(820, 610);
            MinimumSize = new System.Drawing.Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Room Dimensions report | 0.1.8");

            // Width and height subtract the left and top offsets plus margins, so the panel fits
            // inside the client area, and the four-side anchor makes it grow with the form.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Left = 28,
                Top = 64,
                Width = ClientSize.Width - 56,
                Height = ClientSize.Height - 48 - 36,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            // Only the grid row takes a percentage, so it takes all height that is left after the
            // fixed rows for title, summary, details and buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 136));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));

            Label title = new Label
            {
                Text = "Room Dimensions | 0.1.8",
                AutoSize = true,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            Rocks.ArrayFamilyByPath.ZalnetraUi.StyleToolTitle(title);
            layout.Controls.Add(title, 0, 0);

            // Example: created true, 12 records and 30 created ids, not cancelled and no report
            // error gives "Created 12 rooms | 30 dimensions"; a non-null reportError is appended
            // after another separator.
            Label summary = new Label
            {
                Text = (created ? "Created " : "Analyzed ") + result.Records.Count.ToString() + " rooms | " + result.CreatedIds.Count.ToString() + " dimensions" + (result.Cancelled ? " | Cancelled; changes restored" : "") + (reportError == null ? "" : " | " + reportError),
                AutoSize = true,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            layout.Controls.Add(summary, 0, 1);

            table.Dock = DockStyle.Fill;
            table.ReadOnly = true;
            table.AllowUserToAddRows = false;
            table.AllowUserToDeleteRows = false;
            table.RowHeadersVisible = false;
            table.MultiSelect = false;
            table.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            table.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            table.BackgroundColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            table.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            table.DefaultCellStyle.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            table.DefaultCellStyle.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            table.DefaultCellStyle.SelectionBackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.Accent;
            table.DefaultCellStyle.SelectionForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.WindowBackground;
            table.ColumnHeadersDefaultCellStyle.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground;
            table.ColumnHeadersDefaultCellStyle.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            table.EnableHeadersVisualStyles = false;
            table.Columns.Add("room", "Room");
            table.Columns.Add("status", "Status");
            table.Columns.Add("count", "Dimensions");
            table.Columns.Add("message", "Message");
            // Fill weights add up to 100, so each column's share of the grid width equals its
            // weight in percent, with the message column taking the largest share.
            table.Columns[0].FillWeight = 18;
            table.Columns[1].FillWeight = 15;
            table.Columns[2].FillWeight = 12;
            table.Columns[3].FillWeight = 55;
            // Rows are added in record order, so the index returned by Rows.Add is the same as the
            // record's index in result.Records.
            foreach (RoomBatchRecord record in result.Records)
            {
                int row = table.Rows.Add(
                    record.Room.Number + " | " + record.Room.Name,
                    record.Status,
                    record.DimensionCount,
                    record.Message);
                table.Rows[row].Tag = row;
            }
            table.SelectionChanged += delegate { ShowSelected(); };
            layout.Controls.Add(table, 0, 2);

            details.Dock = DockStyle.Fill;
            details.Multiline = true;
            details.ReadOnly = true;
            details.ScrollBars = ScrollBars.Vertical;
            details.BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.InputBackground;
            details.ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary;
            layout.Controls.Add(details, 0, 3);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            Button close = new Button
            {
                Text = "Close",
                Width = 120,
                Height = 32,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            close.Click += delegate { Close(); };
            // The button stays disabled when no report path was given, so its click handler runs
            // only with a non-null path.
            Button openReport = new Button
            {
                Text = "Open report",
                Width = 120,
                Height = 32,
                Enabled = reportPath != null,
                BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.RaisedBackground,
                ForeColor = Rocks.ArrayFamilyByPath.ZalnetraUi.TextPrimary
            };
            openReport.Click += delegate
            {
                // UseShellExecute opens the path with whatever program the shell has for it; any
                // failure is caught and shown in a message box instead of escaping the click.
                try { Process.Start(new ProcessStartInfo(reportPath) { UseShellExecute = true }); }
                catch (Exception ex) { Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(this, "Room Dimensions | 0.1.8", "Open report", ex.Message, MessageBoxIcon.Error); }
            };
            // With right-to-left flow, the first control added sits at the right edge, so Close is
            // at the far right and Open report is to its left.
            actions.Controls.Add(close);
            actions.Controls.Add(openReport);
            layout.Controls.Add(actions, 0, 4);
            Controls.Add(layout);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            // Selecting the first row fills the details box at once; the explicit ShowSelected
            // call after it also covers an empty grid by clearing the box.
            if (table.Rows.Count > 0)
                table.Rows[0].Selected = true;
            ShowSelected();
        }

        /// <summary>
        /// Rebuilds the details text for the single selected row, or clears it when no row is
        /// selected.
        /// </summary>
        private void ShowSelected()
        {
            if (table.SelectedRows.Count == 0)
            {
                details.Text = "";
                return;
            }
            // Each row's Tag holds its record index, which a sort by a column header keeps.
            int index = (int)table.SelectedRows[0].Tag;
            // An index outside the record list returns without touching the box, so the previous
            // details text stays.
            if (index < 0 || index >= result.Records.Count) return;
            RoomBatchRecord record = result.Records[index];
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.AppendLine(record.Message);
            // Without a plan, only the record's message is shown.
            if (record.Plan != null)
            {
                foreach (RoomSidePlan side in record.Plan.Sides)
                {
                    // Lengths are in feet and are multiplied by 304.8 to give millimetres with
                    // three decimals.
                    text.Append(side.Edge.Key).Append(" | ")
                        .Append((side.Edge.Length * 304.8).ToString("F3")).Append(" mm | ");
                    // Each segment is the gap between two neighbouring positions; for example,
                    // positions 0, 1.5 and 4 feet give "457.200 + 762.000 mm". A side with fewer
                    // than two positions lists no segments.
                    for (int segment = 0; segment + 1 < side.Positions.Length; segment++)
                    {
                        if (segment > 0) text.Append(" + ");
                        text.Append(((side.Positions[segment + 1] - side.Positions[segment]) * 304.8).ToString("F3"));
                    }
                    text.AppendLine(" mm");
                }
            }
            details.Text = text.ToString();
        }
    }
}
