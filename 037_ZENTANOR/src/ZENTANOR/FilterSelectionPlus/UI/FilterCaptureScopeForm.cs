/*
 * Shows a small modal dialog asking whether to filter the entire project or only what is visible
 * in the current view, and records the choice in Scope. Each scope button closes the dialog with
 * OK after its Click handler sets Scope. Cancel closes it with Cancel and leaves Scope untouched.
 * On each Layout the grid is resized by hand, so it keeps equal margins as the window grows.
 */
using ZENTANOR.FilterSelectionPlus.Core;
using System.Drawing;
using System.Windows.Forms;

namespace ZENTANOR.FilterSelectionPlus.UI
{
    internal sealed class FilterCaptureScopeForm : Form
    {
        private readonly TableLayoutPanel grid;

        public FilterCaptureScope Scope { get; private set; }

        /// <summary>
        /// When currentViewAvailable is false, the current-view button is disabled, so an OK result
        /// can then only mean EntireProject.
        /// </summary>
        public FilterCaptureScopeForm(bool currentViewAvailable)
        {
            ClientSize = new Size(576, 176);
            StartPosition = FormStartPosition.CenterParent;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Filter Selection+");
            MinimumSize = new Size(576, 224);

            grid = new TableLayoutPanel
            {
                Name = "scopeGrid",
                Location = new Point(28, 28),
                Size = new Size(520, 120),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
                ColumnCount = 3,
                RowCount = 3,
                Margin = Padding.Empty
            };
            // The grid has two equal columns with an 8-pixel gap between them. The prompt row
            // takes the leftover height, followed by a 40-pixel button row and a 48-pixel footer
            // for Cancel.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            Label prompt = new Label
            {
                Name = "scopePrompt",
                Text = "Filter which elements?",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
            grid.Controls.Add(prompt, 0, 0);
            grid.SetColumnSpan(prompt, 3);

            Button project = ScopeButton("entireProject", "Entire project", FilterCaptureScope.EntireProject);
            Button view = ScopeButton("currentView", "Visible in current view", FilterCaptureScope.CurrentView);
            view.Enabled = currentViewAvailable;
            grid.Controls.Add(project, 0, 1);
            grid.Controls.Add(view, 2, 1);

            Button cancel = new Button
            {
                Name = "cancelScope",
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Dock = DockStyle.Right,
                Width = 120,
                Margin = new Padding(0, 8, 0, 0)
            };
            grid.Controls.Add(cancel, 2, 2);

            Controls.Add(grid);
            CancelButton = cancel;
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            // Hooked to Layout so the grid follows every resize, and called once here so its size
            // is set before the first layout pass.
            Layout += (_, __) => AlignGrid();
            AlignGrid();
        }

        private Button ScopeButton(string name, string text, FilterCaptureScope scope)
        {
            Button button = new Button
            {
                Name = name,
                Text = text,
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                DialogResult = DialogResult.OK
            };
            // Scope is written on Click, so it is set by the time ShowDialog returns OK; read it
            // only after an OK result.
            button.Click += (_, __) => Scope = scope;
            return button;
        }

        /// <summary>
        /// Uses the grid's left offset as the margin on every side. With a 576 by 176 client and a
        /// left offset of 28, the target is 520 by 120, which is the grid's starting size.
        /// </summary>
        private void AlignGrid()
        {
            int margin = grid.Left;
            Size target = new Size(ClientSize.Width - (margin * 2), ClientSize.Height - grid.Top - margin);
            if (grid.Size != target)
            {
                grid.Size = target;
            }
        }
    }
}
