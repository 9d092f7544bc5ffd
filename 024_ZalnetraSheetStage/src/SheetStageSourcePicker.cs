/*
 * Shows a modal dialog that lists the non-template views placed on one sheet and reports the
 * user's choice through DialogResult. OK means SelectedViewportId holds the chosen viewport's id,
 * Retry means the user asked to pick on the sheet instead, and Cancel means nothing was chosen.
 * The candidate list is built once in the constructor, and the refresh lambda rebuilds the visible
 * items from it whenever the search text changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Rocks.ArrayFamilyByPath;
using View = Autodesk.Revit.DB.View;

namespace Zalnetra.SheetStage;

internal sealed class SheetStageSourcePicker : Form
{
    /// <summary>
    /// Pairs a viewport with the view it shows; ToString gives the ListBox text, built from the
    /// same name and view type the search filter matches.
    /// </summary>
    private sealed class SourceChoice
    {
        internal Viewport Viewport;
        internal View View;

        public override string ToString()
        {
            return View.Name + "  |  " + View.ViewType;
        }
    }

    private readonly TextBox search = new() { Dock = DockStyle.Fill };
    private readonly ListBox choices = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly Button use = new() { Text = "Use viewport", Dock = DockStyle.Fill };

    /// <summary>
    /// Assigned only by the Use handler, so it keeps its default after a Retry or Cancel close.
    /// </summary>
    internal ElementId SelectedViewportId { get; private set; }

    internal SheetStageSourcePicker(Document document, ViewSheet sheet)
    {
        ClientSize = new Size(560, 460);
        MinimumSize = new Size(480, 400);
        StartPosition = FormStartPosition.CenterParent;
        ZalnetraUi.ConfigureToolForm(this, "Easy Place Views 0.01.4");

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(24),
            Margin = Padding.Empty,
            BackColor = ZalnetraUi.PanelBackground
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.Controls.Add(new Label
        {
            Text = "Source viewport on " + sheet.SheetNumber,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        }, 0, 0);
        layout.Controls.Add(search, 0, 1);
        choices.BackColor = ZalnetraUi.InputBackground;
        choices.ForeColor = ZalnetraUi.TextPrimary;
        layout.Controls.Add(choices, 0, 2);
        var pick = new Button { Text = "Pick on sheet", Dock = DockStyle.Fill };
        var cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill };
        TableLayoutPanel actions = SheetStageWindowLayout.Actions(use, pick, cancel);
        layout.Controls.Add(actions, 0, 3);
        // Clears every row's margin first, so the bottom gaps set next on search and choices are
        // the only spacing.
        foreach (Control control in layout.Controls)
        {
            control.Margin = Padding.Empty;
        }

        search.Margin = new Padding(0, 0, 0, 8);
        choices.Margin = new Padding(0, 0, 0, 8);
        Controls.Add(layout);
        ZalnetraUi.ApplyFonts(this);
        SheetStageWindowLayout.Attach(this, layout);
        choices.BackColor = ZalnetraUi.InputBackground;
        choices.ForeColor = ZalnetraUi.TextPrimary;

        // Drops ids whose element is not a Viewport, then drops viewports whose view is missing or
        // is a template, and sorts the rest by view name ignoring case.
        var byId = sheet.GetAllViewports()
            .Select(id => document.GetElement(id) as Viewport)
            .Where(viewport => viewport != null);
        List<SourceChoice> available = byId
            .Select(viewport => new SourceChoice
            {
                Viewport = viewport,
                View = document.GetElement(viewport.ViewId) as View
            })
            .Where(choice => choice.View != null && !choice.View.IsTemplate)
            .OrderBy(choice => choice.View.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A trimmed empty filter shows every choice; otherwise a choice stays if the filter is a
        // case-insensitive substring of its view name or view type name, so "plan" keeps a view
        // named "Level 1" whose type is FloorPlan.
        Action refresh = () =>
        {
            string filter = search.Text.Trim();
            choices.BeginUpdate();
            try
            {
                choices.Items.Clear();
                foreach (SourceChoice choice in available.Where(
                    candidate => filter.Length == 0 ||
                        candidate.View.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        candidate.View.ViewType.ToString().IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    choices.Items.Add(choice);
                }
            }
            finally
            {
                // Runs in finally so the list redraws even if adding items throws.
                choices.EndUpdate();
            }
            // Clearing the items drops any selection, so after each search edit Use stays disabled
            // until the user selects again.
            use.Enabled = choices.SelectedItem != null;
        };
        search.TextChanged += (_, _) => refresh();
        choices.SelectedIndexChanged += (_, _) => use.Enabled = choices.SelectedItem != null;
        use.Click += (_, _) =>
        {
            // Returns without closing when nothing is selected, leaving SelectedViewportId unset.
            if (!(choices.SelectedItem is SourceChoice selected))
            {
                return;
            }

            SelectedViewportId = selected.Viewport.Id;
            DialogResult = DialogResult.OK;
            Close();
        };
        choices.DoubleClick += (_, _) =>
        {
            // Double-clicking empty list space leaves no selection, so nothing happens.
            if (use.Enabled)
            {
                use.PerformClick();
            }
        };
        pick.Click += (_, _) =>
        {
            // Retry closes the dialog so the caller can have the user pick a viewport on the
            // sheet.
            DialogResult = DialogResult.Retry;
            Close();
        };
        cancel.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };
        // Pressing Escape runs the cancel handler.
        CancelButton = cancel;
        // Fills the list with an empty filter, so every choice shows and Use starts disabled.
        refresh();
    }
}
