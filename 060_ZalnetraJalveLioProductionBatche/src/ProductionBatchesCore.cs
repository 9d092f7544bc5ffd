/*
 * Builds the Windows Forms dialog for entering or editing a production batch's number and date.
 * The same dialog serves an export mode that shows a Choose File button instead of Save.
 * BatchLayout supplies the table, label and button-row helpers. BatchEditor stacks two captioned
 * text boxes, a message label and the button row in a nine-row table. Save validates both fields,
 * stores the parsed date and closes with OK, so callers read BatchNumber and BatchDate only after
 * an OK result.
 */
using System;
using System.Globalization;
using System.IO;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.ProductionBatches {
    internal static class BatchLayout {
        internal static System.Windows.Forms.TableLayoutPanel Table(int columns, int rows) {
            return new System.Windows.Forms.TableLayoutPanel {
                ColumnCount = columns, RowCount = rows,
                Dock = System.Windows.Forms.DockStyle.Fill, Margin = System.Windows.Forms.Padding.Empty
            };
        }
        /// <summary>
        /// Rows are appended in argument order, so each height lines up with its row index. A zero
        /// means a 100 percent row that takes the leftover space; any other value is a fixed pixel
        /// height. For example, heights 24, 0, 36 give a fixed top row, a stretching middle row and
        /// a fixed bottom row.
        /// </summary>
        internal static void Heights(System.Windows.Forms.TableLayoutPanel table, params int[] heights) {
            foreach (int height in heights)
                table.RowStyles.Add(new System.Windows.Forms.RowStyle(
                    height == 0 ? System.Windows.Forms.SizeType.Percent : System.Windows.Forms.SizeType.Absolute,
                    height == 0 ? 100 : height));
        }
        internal static System.Windows.Forms.Label Label(string text, bool section = false) {
            var label = new System.Windows.Forms.Label {
                Text = text, Dock = System.Windows.Forms.DockStyle.Fill,
                AutoEllipsis = true, Margin = System.Windows.Forms.Padding.Empty,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            if (section) ZalnetraUi.StyleSectionTitle(label);
            return label;
        }
        /// <summary>
        /// Buttons go in even columns with fixed 8-pixel spacer columns between them. Two labels
        /// give 3 columns: buttons at columns 0 and 2, each 50 percent wide, with a spacer at
        /// column 1.
        /// </summary>
        internal static System.Windows.Forms.TableLayoutPanel ActionRow(params string[] labels) {
            var table = Table(labels.Length * 2 - 1, 1);
            for (int i = 0; i < labels.Length; i++) {
                // A spacer precedes every button except the first, giving n buttons n-1 gaps.
                if (i > 0) table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
                    System.Windows.Forms.SizeType.Absolute, 8f));
                table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
                    System.Windows.Forms.SizeType.Percent, 100f / labels.Length));
                table.Controls.Add(new System.Windows.Forms.Button {
                    Text = labels[i], Dock = System.Windows.Forms.DockStyle.Fill,
                    Margin = System.Windows.Forms.Padding.Empty
                }, i * 2, 0);
            }
            return table;
        }
    }

    internal sealed class BatchEditor : System.Windows.Forms.Form {
        private readonly System.Windows.Forms.TextBox number, date;
        internal string BatchNumber { get { return number.Text; } }
        /// <summary>
        /// This is set only when Save passes validation; until then it keeps the default DateTime.
        /// </summary>
        internal DateTime BatchDate { get; private set; }

        internal BatchEditor(ProductionBatch batch, bool exporting = false) {
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            ClientSize = new System.Drawing.Size(488, 272);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this,
                exporting ? "Export Batch Info" :
                batch == null ? "New Batch" : "Edit Batch");
            // The nine rows are caption, box and gap for the number (rows 0–2), the same for the
            // date (rows 3–5), then the message row, a stretching filler and the button row.
            var body = BatchLayout.Table(1, 9);
            body.Dock = System.Windows.Forms.DockStyle.None;
            body.SetBounds(28, 28, 432, 216);
            body.Anchor = System.Windows.Forms.AnchorStyles.Top |
                System.Windows.Forms.AnchorStyles.Bottom |
                System.Windows.Forms.AnchorStyles.Left |
                System.Windows.Forms.AnchorStyles.Right;
            body.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(
                System.Windows.Forms.SizeType.Percent, 100));
            BatchLayout.Heights(body,
                24, 32, 8,
                24, 32, 8,
                36, 0, 36);
            number = AddField(body, 0, "Batch number",
                batch == null ? "" : batch.Number);
            date = AddField(body, 3, "Date (YYYY-MM-DD)",
                (batch == null ? DateTime.Today : batch.Date)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            var message = BatchLayout.Label("", false);
            body.Controls.Add(message, 0, 6);
            var actions = BatchLayout.ActionRow(exporting ? "Choose File" : "Save", "Cancel");
            body.Controls.Add(actions, 0, 8);
            // ActionRow adds only buttons as controls, in label order, so indexes 0 and 1 are the
            // first and second buttons.
            var save = (System.Windows.Forms.Button)actions.Controls[0];
            var cancel = (System.Windows.Forms.Button)actions.Controls[1];
            AcceptButton = save; CancelButton = cancel;
            cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // DialogResult is set only at the end of this handler, so a failed check leaves the
            // form open with its reason shown in the message label.
            save.Click += delegate {
                if (string.IsNullOrWhiteSpace(number.Text)) {
                    message.Text = "Enter the batch number used on the pieces."; return;
                }
                DateTime parsed;
                // The match is exact: a one-digit month or day, or any other separator, is
                // rejected.
                if (!DateTime.TryParseExact(date.Text.Trim(), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) {
                    message.Text = "Enter a valid date in YYYY-MM-DD format."; return;
                }
                BatchDate = parsed; DialogResult = System.Windows.Forms.DialogResult.OK;
            };
            Controls.Add(body);
            ZalnetraUi.ApplyFonts(this);
            // The body's bounds are captured before the footer is added and restored afterwards,
            // which undoes any change the footer call makes to them.
            var bodyBounds = body.Bounds;
            ZalnetraUi.AddVersionFooter(this, new ToolReleaseInfo(
                "Production Batches", "0.1.4", new ToolRelease[0]));
            body.Bounds = bodyBounds;
            ZalnetraUi.EnableResponsiveForm(this, new System.Drawing.Size(
                440, Height));
        }
        /// <summary>
        /// The caption goes in the given row and the box in the next one. The caller leaves the
        /// third row of each group as a gap.
        /// </summary>
        private static System.Windows.Forms.TextBox AddField(
            System.Windows.Forms.TableLayoutPanel body, int row,
            string caption, string value) {
            var text = new System.Windows.Forms.TextBox {
                Text = value, Dock = System.Windows.Forms.DockStyle.Top,
                Margin = System.Windows.Forms.Padding.Empty,
                AccessibleName = caption
            };
            body.Controls.Add(BatchLayout.Label(caption, false), 0, row);
            body.Controls.Add(text, 0, row + 1);
            return text;
        }
    }

}
