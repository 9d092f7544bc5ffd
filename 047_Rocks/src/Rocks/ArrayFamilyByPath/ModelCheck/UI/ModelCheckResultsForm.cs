using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath.ModelCheck.Core;
using Rocks.ArrayFamilyByPath.ModelCheck.Services;

namespace Rocks.ArrayFamilyByPath.ModelCheck.UI
{
    /// <summary>
    /// Modeless window showing one check run. Revit work (select, show, re-evaluate) is handed to
    /// the controller, which runs it through its external event; the window only reads the run.
    /// </summary>
    internal sealed class ModelCheckResultsForm : ModelCheckToolForm
    {
        private readonly ZalnetraCheckModelessController controller;
        private readonly ToolTip toolTip = new ToolTip();
        private readonly Label titleLabel;
        private readonly Label summaryLabel;
        private readonly DataGridView resultsGrid;
        private readonly Label statusLabel;

        public ModelCheckResultsForm(ZalnetraCheckModelessController controller, ZalnetraCheckRun run)
        {
            if (controller == null) throw new ArgumentNullException("controller");
            this.controller = controller;
            ClientSize = ModelCheckWindowLayout.ResultsDefaultClientSize;
            StartPosition = FormStartPosition.CenterScreen;
            ZalnetraUi.ConfigureToolForm(this, "Zalnetra Check");

            Panel content = new Panel { Padding = new Padding(28), BackColor = ZalnetraUi.WindowBackground };
            Controls.Add(content);

            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = Padding.Empty };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            content.Controls.Add(layout);

            titleLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            ZalnetraUi.StyleToolTitle(titleLabel);
            layout.Controls.Add(titleLabel, 0, 0);

            summaryLabel = new Label { Name = "summary", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            ZalnetraUi.StyleNote(summaryLabel);
            layout.Controls.Add(summaryLabel, 0, 1);

            resultsGrid = new DataGridView
            {
                Name = "results",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells
            };
            foreach (string column in new[] { "Element", "Status", "Check", "Severity", "Category", "Family", "Type", "Name", "Issue", "Details", "Creator", "Last changed by", "Owner" })
                resultsGrid.Columns.Add(column.Replace(" ", string.Empty), column);
            resultsGrid.CellDoubleClick += delegate { Request(ZalnetraCheckExternalAction.Show); };
            layout.Controls.Add(resultsGrid, 0, 2);

            statusLabel = new Label { Name = "status", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            ZalnetraUi.StyleNote(statusLabel);
            layout.Controls.Add(statusLabel, 0, 3);

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 0),
                Margin = Padding.Empty
            };
            actions.Controls.Add(CreateButton("Close", "Close this check. It stays in Check History.", delegate { Close(); }));
            actions.Controls.Add(CreateButton("Re-evaluate", "Run this check again on its own elements and settings.", delegate { Request(ZalnetraCheckExternalAction.Reevaluate); }));
            actions.Controls.Add(CreateButton("Ignore", "Exclude the chosen findings; re-evaluation keeps them ignored.", delegate { IgnoreSelected(); }));
            actions.Controls.Add(CreateButton("Show", "Show the chosen findings' elements in the active view.", delegate { Request(ZalnetraCheckExternalAction.Show); }));
            actions.Controls.Add(CreateButton("Select", "Select the chosen findings' elements in Revit.", delegate { Request(ZalnetraCheckExternalAction.Select); }));
            layout.Controls.Add(actions, 0, 4);

            ZalnetraUi.ApplyFonts(this);
            Control footer = AddZentanorVersionFooter(ModelCheckReleaseCatalog.ModelCheck);
            ConfigureResponsiveShell(content, footer, ModelCheckWindowLayout.ResultsDefaultClientSize, ModelCheckWindowLayout.ResultsMinimumClientSize);
            EnableLocalMinimizeButton(toolTip);
            BindRun(run);
        }

        public ZalnetraCheckRun BoundRun { get; private set; }

        public void BindRun(ZalnetraCheckRun run)
        {
            BoundRun = run;
            titleLabel.Text = run == null ? "Zalnetra Check" : run.Name;
            statusLabel.Text = string.Empty;
            RefreshResults();
        }

        public bool IsBoundTo(ZalnetraCheckRun run)
        {
            return run != null && ReferenceEquals(BoundRun, run);
        }

        /// <summary>Redraws the rows and the summary from the bound run's current results.</summary>
        public void RefreshResults()
        {
            resultsGrid.Rows.Clear();
            IReadOnlyList<CheckResult> results = BoundRun == null ? new List<CheckResult>() : BoundRun.Results;
            foreach (CheckResult result in results)
            {
                int index = resultsGrid.Rows.Add(
                    result.ElementIdValue < 0 ? string.Empty : result.ElementIdValue.ToString(),
                    result.Status.ToString(),
                    result.CheckName,
                    result.Severity.ToString(),
                    result.Category,
                    result.FamilyName,
                    result.TypeName,
                    result.ElementName,
                    result.Message,
                    result.Details,
                    result.Creator,
                    result.LastChangedBy,
                    result.CurrentOwner);
                resultsGrid.Rows[index].Tag = result;
            }
            resultsGrid.ClearSelection();

            if (BoundRun == null)
            {
                summaryLabel.Text = string.Empty;
                return;
            }

            summaryLabel.Text = "Revit user: " + BoundRun.RevitUser + " | " + BoundRun.CandidateCount + " element(s) checked | "
                + Count(CheckResultStatus.Open) + " open | " + Count(CheckResultStatus.Resolved) + " resolved | "
                + Count(CheckResultStatus.Unavailable) + " unavailable | " + Count(CheckResultStatus.Ignored) + " ignored";
        }

        public void ShowStatus(string message)
        {
            statusLabel.Text = message ?? string.Empty;
        }

        private int Count(CheckResultStatus status)
        {
            return BoundRun.Results.Count(result => result.Status == status);
        }

        private List<CheckResult> SelectedResults()
        {
            return resultsGrid.SelectedRows.Cast<DataGridViewRow>()
                .OrderBy(row => row.Index)
                .Select(row => row.Tag as CheckResult)
                .Where(result => result != null)
                .ToList();
        }

        private void Request(ZalnetraCheckExternalAction action)
        {
            List<ElementId> ids = SelectedResults()
                .Where(result => result.ElementId != null)
                .Select(result => result.ElementId)
                .ToList();
            if (action != ZalnetraCheckExternalAction.Reevaluate && ids.Count == 0)
            {
                ShowStatus("Choose one or more findings with an element first.");
                return;
            }

            ShowStatus(string.Empty);
            controller.Request(action, ids);
        }

        private void IgnoreSelected()
        {
            List<CheckResult> chosen = SelectedResults();
            if (chosen.Count == 0)
            {
                ShowStatus("Choose one or more findings first.");
                return;
            }

            foreach (CheckResult result in chosen)
                result.MarkIgnored();
            RefreshResults();
            ShowStatus(chosen.Count + " finding(s) ignored.");
        }

        private Button CreateButton(string text, string help, EventHandler click)
        {
            Button button = new Button { Text = text, Width = 110, Height = 30, Margin = new Padding(8, 0, 0, 0) };
            button.Click += click;
            toolTip.SetToolTip(button, help);
            return button;
        }
    }
}
