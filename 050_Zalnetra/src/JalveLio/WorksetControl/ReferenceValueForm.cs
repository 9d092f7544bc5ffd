/*
 * Dialog for picking one ReferenceOption from a fixed list, with a search box that filters it as
 * the user types. Choosing works by double-click or the Choose button: either one raises Chosen
 * with the selected option and then closes the form. Cancel closes the form without raising
 * Chosen. The root panel is positioned by hand in a Layout handler, below a control named
 * "__zentanorHeader" when one exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class ReferenceValueForm : Form
    {
        /// <summary>
        /// The full, unfiltered list. Each refresh filters from it again, so clearing the search
        /// brings every option back.
        /// </summary>
        private readonly IList<ReferenceOption> options;
        internal event Action<ReferenceOption> Chosen;
        private readonly TextBox search = new TextBox();
        private readonly ListBox list = new ListBox();
        private readonly Label status = new Label();
        internal ReferenceValueForm(string domain, IList<ReferenceOption> choices)
        {
            options = choices;
            MinimumSize = new Size(600, 450);
            ClientSize = new Size(720, 580);
            Rocks.ArrayFamilyByPath.ZalnetraUi.ConfigureToolForm(this, "Workset Control Reference Value | 0.1.4");
            // Dock is None because the Layout handler below sets the panel's bounds directly.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.None, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Padding = new Padding(16), ColumnCount = 1, RowCount = 4, BackColor = Rocks.ArrayFamilyByPath.ZalnetraUi.PanelBackground };
            // The rows are, in order: search box 42 px, list taking the remaining height, status
            // 36 px, buttons 48 px.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            search.Dock = DockStyle.Fill;
            search.Margin = new Padding(4);
            search.TextChanged += (sender, args) => RefreshList();
            list.Dock = DockStyle.Fill;
            list.IntegralHeight = false;
            list.DoubleClick += (sender, args) => Choose();
            status.Dock = DockStyle.Fill;
            status.TextAlign = ContentAlignment.MiddleLeft;
            TableLayoutPanel buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Button choose = new Button { Text = "Choose", Dock = DockStyle.Fill, Margin = new Padding(4) };
            Button cancel = new Button { Text = "Cancel", Dock = DockStyle.Fill, Margin = new Padding(4) };
            choose.Click += (sender, args) => Choose();
            cancel.Click += (sender, args) => Close();
            buttons.Controls.Add(choose, 0, 0);
            buttons.Controls.Add(cancel, 1, 0);
            root.Controls.Add(search, 0, 0);
            root.Controls.Add(list, 0, 1);
            root.Controls.Add(status, 0, 2);
            root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);
            // Keeps the panel under the header, inset 1 px on the left, right and bottom. Math.Max
            // keeps the width and height at zero or more when the window is smaller than the
            // header.
            Layout += (sender, args) =>
            {
                Control header = Controls["__zentanorHeader"];
                if (header != null) root.Bounds = new Rectangle(1, header.Bottom, Math.Max(0, ClientSize.Width - 2), Math.Max(0, ClientSize.Height - header.Bottom - 1));
            };
            Rocks.ArrayFamilyByPath.ZalnetraUi.ApplyFonts(this);
            // Forces the Layout handler to run, so the panel has bounds before the form is first
            // shown.
            PerformLayout();
            RefreshList();
            status.Text = domain + " references in this project. Choose by name and ID; unsupported sentinel values are excluded.";
        }
        private void RefreshList()
        {
            // An empty or all-space query shows every option. Matching is a case-insensitive
            // substring search on Display, so because Display includes the id, typing "311" finds
            // "Level 1  [311]".
            string query = search.Text.Trim();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (ReferenceOption option in options.Where(o => query.Length == 0 || o.Display.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                list.Items.Add(option);
            list.EndUpdate();
        }
        private void Choose()
        {
            ReferenceOption option = list.SelectedItem as ReferenceOption;
            // With nothing selected, the status text is replaced and the form stays open.
            if (option == null) { status.Text = "Select a named reference first."; return; }
            // The handler runs before Close, while the form is still open.
            if (Chosen != null) Chosen(option);
            Close();
        }
    }
}
