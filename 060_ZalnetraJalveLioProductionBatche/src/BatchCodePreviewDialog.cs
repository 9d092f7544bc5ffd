/*
 * Shows one batch's proposed codes, lets the user retry the short hash of a conflicting proposal,
 * and closes with OK when the ready codes should be applied. The grid is rebuilt from preview.Rows
 * in list order, so a grid row index is also the index of its CodeProposal. ShowRows and
 * ShowDetails read that mapping. TryVariation writes a new variation into the selected proposal,
 * has the shared preview re-evaluate every row, and redraws while keeping the same row selected.
 * The dialog applies nothing itself: it only sets DialogResult, and the caller acts on it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal sealed class BatchCodePreviewDialog : CodingWindow
    {
        private readonly CodingPreview preview;
        private readonly DataGridView grid;
        private readonly TextBox details;
        private readonly Label status;
        private readonly Button variation;
        private readonly Button apply;
        /// <summary>
        /// Count of pasted issued entries, shown in the status line; it alone can enable Apply even
        /// when no piece is ready.
        /// </summary>
        private readonly int imported;

        internal BatchCodePreviewDialog(string batch, CodingPreview preview, int imported) : base("Preview Batch Codes", new Size(1032, 550),
            new[] { 28, 8, 0, 8, 88, 8, 28, 8, 36 })
        {
            this.preview = preview;
            this.imported = imported;
            Body.Controls.Add(BatchLayout.Label("Batch " + batch, true), 0, 0);
            grid = Grid("Type Code", "Data Code", "Pieces", "Status");
            grid.Columns[1].FillWeight = 185f;
            grid.Columns[2].FillWeight = 40f;
            grid.Columns[3].FillWeight = 155f;
            Body.Controls.Add(grid, 0, 2);
            details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                Margin = Padding.Empty, ScrollBars = ScrollBars.Both };
            Body.Controls.Add(details, 0, 4);
            status = BatchLayout.Label("");
            Body.Controls.Add(status, 0, 6);
            TableLayoutPanel actions = BatchLayout.ActionRow("Try Hash Variation", "Apply Ready Codes", "Cancel");
            variation = Wire(actions, 0, TryVariation);
            // Apply only closes with OK; recording the ready codes is left to whoever opened the
            // dialog.
            apply = Wire(actions, 1, () => { DialogResult = DialogResult.OK; });
            Button cancel = (Button)actions.Controls[2];
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            Body.Controls.Add(actions, 0, 8);
            // The handler can fire while rows are added or cleared, so variation and details must
            // already exist before the first ShowRows call below.
            grid.SelectionChanged += (sender, args) => ShowDetails();
            ShowRows(0);
            Complete(new Size(832, 484));
        }
        /// <summary>
        /// Rebuilds every row, reselects index when it is in range, and recounts pieces, not
        /// proposals. For example, ready rows with 3 and 2 pieces, one unready row with 4, and 1
        /// import show "5 pieces ready · 4 to review · 1 imported entries to record", and Apply is
        /// enabled.
        /// </summary>
        private void ShowRows(int index)
        {
            grid.Rows.Clear();
            foreach (CodeProposal row in preview.Rows)
                grid.Rows.Add(row.Type, row.Spec == null ? "" : row.Spec.Data, row.PieceIds.Count, row.Status);
            if (index >= 0 && index < grid.RowCount) grid.CurrentCell = grid.Rows[index].Cells[0];
            int ready = preview.Rows.Where(row => row.Ready).Sum(row => row.PieceIds.Count),
                review = preview.Rows.Where(row => !row.Ready).Sum(row => row.PieceIds.Count);
            status.Text = string.Format("{0:N0} pieces ready · {1:N0} to review · {2:N0} imported entries to record",
                ready, review, imported);
            apply.Enabled = ready > 0 || imported > 0;
            ShowDetails();
        }
        private void ShowDetails()
        {
            // Grid rows are added in preview.Rows order, so the grid index picks the matching
            // proposal.
            CodeProposal selected = grid.CurrentRow == null ? null : preview.Rows[grid.CurrentRow.Index];
            // A new hash variation is offered only for a proposal flagged as a conflict.
            variation.Enabled = selected != null && selected.Conflict;
            // Without a specification, the first piece id is shown instead, so such a proposal is
            // expected to hold at least one piece. References repeating the same type, data and
            // fingerprint are listed once, and an empty fingerprint is left off the line.
            details.Text = selected == null ? "" : selected.Spec == null ? selected.PieceIds[0] :
                "Short hash input  " + selected.Spec.HashInput + Environment.NewLine +
                "Specification fingerprint  " + selected.Spec.Fingerprint + Environment.NewLine +
                "Edges  " + selected.Spec.Edges + Environment.NewLine +
                string.Join(Environment.NewLine, selected.References
                    .GroupBy(record => Tuple.Create(record.Type, record.Data, record.Fingerprint))
                    .Select(group => group.First())
                    .Select(record => "Reference  " + record.Type + "   " + record.Data +
                        (record.Fingerprint.Length == 0 ? "" : "   " + record.Fingerprint)));
        }
        private void TryVariation()
        {
            // No row selected means there is no proposal to vary.
            if (grid.CurrentRow == null) return;
            int index = grid.CurrentRow.Index;
            CodeProposal selected = preview.Rows[index];
            using (CodingTextDialog dialog = new CodingTextDialog("Try Hash Variation",
                "Enter a variation for the short hash. The specification fingerprint stays the same.",
                selected.Variation, false))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selected.Variation = dialog.Value;
                // Evaluate runs over the whole preview, so other rows' status can change too; the
                // saved index keeps the same proposal selected after the redraw.
                preview.Evaluate();
                ShowRows(index);
            }
        }
    }
}
