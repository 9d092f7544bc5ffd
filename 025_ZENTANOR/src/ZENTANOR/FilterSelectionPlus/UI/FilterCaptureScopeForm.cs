/*
 * Modal dialog asking which elements to capture: the entire project or those visible in the
 * current view. Each scope button closes the form with OK after storing its scope in Scope, while
 * Cancel closes it with Cancel and leaves Scope untouched. The grid is resized on every layout so
 * it fills the client area with equal margins.
 */
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;
using ZENTANOR.FilterSelectionPlus.Core;

namespace ZENTANOR.FilterSelectionPlus.UI
{
    internal sealed class FilterCaptureScopeForm : Form
    {
        private readonly TableLayoutPanel grid;
        /// <summary>
        /// Only meaningful when the dialog result is OK; after Cancel it keeps its default value.
        /// </summary>
        public FilterCaptureScope Scope { get; private set; }

        public FilterCaptureScopeForm(bool currentViewAvailable)
        {
            ClientSize = new Size(576, 176); StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, "Filter Selection+"); MinimumSize = new Size(576, 224);
            grid = new TableLayoutPanel { Name = "scopeGrid", Location = new Point(28, 28), Size = new Size(520, 120),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 3, RowCount = 3, Margin = Padding.Empty };
            // Columns are two equal halves around an 8-pixel gap; rows give the prompt the
            // remaining height, then 40 pixels for the scope buttons and 48 for Cancel.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            var prompt = new Label { Name = "scopePrompt", Text = "Filter which elements?", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
            grid.Controls.Add(prompt, 0, 0); grid.SetColumnSpan(prompt, 3);
            var project = ScopeButton("entireProject", "Entire project", FilterCaptureScope.EntireProject);
            var view = ScopeButton("currentView", "Visible in current view", FilterCaptureScope.CurrentView);
            // When the current view cannot be used, its button is shown but disabled.
            view.Enabled = currentViewAvailable;
            grid.Controls.Add(project, 0, 1); grid.Controls.Add(view, 2, 1);
            var cancel = new Button { Name = "cancelScope", Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 120, Margin = new Padding(0, 8, 0, 0) };
            grid.Controls.Add(cancel, 2, 2);
            Controls.Add(grid); CancelButton = cancel;
            ZalnetraUi.ApplyFonts(this);
            Layout += delegate { AlignGrid(); };
            AlignGrid();
        }

        private Button ScopeButton(string name, string text, FilterCaptureScope scope)
        {
            var button = new Button { Name = name, Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty, DialogResult = DialogResult.OK };
            // The click handler stores the scope before the OK result ends the modal loop, so
            // Scope is set when ShowDialog returns.
            button.Click += delegate { Scope = scope; };
            return button;
        }

        /// <summary>
        /// Uses the grid's left offset as its right and bottom margin too; with the initial 576 by
        /// 176 client area and offset 28 this gives 520 by 120. Size is assigned only when it
        /// differs.
        /// </summary>
        private void AlignGrid()
        {
            int margin = grid.Left; var size = new Size(ClientSize.Width - margin * 2, ClientSize.Height - grid.Top - margin);
            if (grid.Size != size) grid.Size = size;
        }
    }
}
