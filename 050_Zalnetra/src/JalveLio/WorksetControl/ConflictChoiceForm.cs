/*
 * Shows a small window for one audit finding whose element matches rules with different target
 * worksets, and lists the candidate worksets in a drop-down. The picked id is reported through the
 * Chosen event, and then the window closes. The constructor builds a one-column table holding the
 * explanation, the selector, a current-state label and a two-button row. A Layout handler then
 * places that table below a control named "__zentanorHeader" whenever one is present. Cancel, or
 * Choose with nothing selected, raises no event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.JalveLio.WorksetControl
{
    internal sealed class ConflictChoiceForm : Form
    {
        /// <summary>
        /// DropDownList stops free typing, so the selection can only be one of the Destination
        /// items added in the constructor, or nothing.
        /// </summary>
        private readonly ComboBox destinations = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        private readonly Label explanation = new Label();

        internal ConflictChoiceForm(
            AuditFinding finding,
            IList<KeyValuePair<int, string>> options)
        {
            MinimumSize = new Size(640, 330);
            ClientSize = new Size(760, 360);
            ZalnetraUi.ConfigureToolForm(
                this,
                "Workset Control Conflict Target | 0.1.4");
            // Dock is None, so the Layout handler below sets the table's bounds instead of
            // docking. The explanation and selector rows are 72 and 48 pixels high, the
            // current-state label takes whatever is left, and the button row gets the last 48.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom |
                    AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16),
                BackColor = ZalnetraUi.PanelBackground
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            explanation.Dock = DockStyle.Fill;
            explanation.Text = "Element " + finding.ElementName + " [" +
                finding.ElementId + "] matches rules with different targets. " +
                "Choose one matching current user workset; only a checked finding may be changed.";
            destinations.Dock = DockStyle.Fill;
            // Each option's key becomes the id that Chosen reports, and its value becomes the
            // display name. Options appear in the order given.
            foreach (KeyValuePair<int, string> option in options)
            {
                destinations.Items.Add(new Destination(option.Key, option.Value));
            }
            // Preselecting the first option lets Choose work without an extra click. With an empty
            // list nothing is selected, so Choose returns early and the window stays open.
            if (destinations.Items.Count > 0)
            {
                destinations.SelectedIndex = 0;
            }
            // AutoEllipsis trims long match details inside the label's row instead of letting them
            // spill past it.
            Label current = new Label
            {
                Dock = DockStyle.Fill,
                Text = "Current: " + finding.CurrentWorksetName +
                    ". Matching rules: " + finding.MatchDetails,
                AutoEllipsis = true
            };
            TableLayoutPanel actions = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2
            };
            actions.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 50));
            actions.ColumnStyles.Add(
                new ColumnStyle(SizeType.Percent, 50));
            Button choose = new Button
            {
                Text = "Choose target",
                Dock = DockStyle.Fill,
                Margin = new Padding(4)
            };
            Button cancel = new Button
            {
                Text = "Cancel",
                Dock = DockStyle.Fill,
                Margin = new Padding(4)
            };
            // Chosen is raised before Close, so subscribers get the id while the form still
            // exists. The null check skips raising it when nothing is subscribed.
            choose.Click += delegate
            {
                Destination item = destinations.SelectedItem as
                    Destination;
                if (item == null)
                {
                    return;
                }
                if (Chosen != null)
                {
                    Chosen(item.Id);
                }
                Close();
            };
            cancel.Click += delegate { Close(); };
            actions.Controls.Add(choose, 0, 0);
            actions.Controls.Add(cancel, 1, 0);
            root.Controls.Add(explanation, 0, 0);
            root.Controls.Add(destinations, 0, 1);
            root.Controls.Add(current, 0, 2);
            root.Controls.Add(actions, 0, 3);
            Controls.Add(root);
            // Fits the table under the header control with a 1 pixel inset at the left, right and
            // bottom. For a 760 by 360 client area and a header ending at y 40, the table gets (1,
            // 40, 758, 319). Math.Max keeps the sizes at zero rather than negative when the window
            // is smaller than the header. Without a header control the table keeps its previous
            // bounds.
            Layout += delegate
            {
                Control header = Controls["__zentanorHeader"];
                if (header != null)
                {
                    root.Bounds = new Rectangle(
                        1,
                        header.Bottom,
                        Math.Max(0, ClientSize.Width - 2),
                        Math.Max(0, ClientSize.Height - header.Bottom - 1));
                }
            };
            ZalnetraUi.ApplyFonts(this);
            // Forces a layout pass now, so the handler above positions the table before the form
            // is shown.
            PerformLayout();
        }
        /// <summary>
        /// Raised with the selected Destination id only when Choose is clicked with a selection.
        /// Cancel and closing the window any other way raise nothing.
        /// </summary>
        internal event Action<int> Chosen;

        /// <summary>
        /// Pairs a workset id with its name. ToString supplies the drop-down text, so (7, "Shell")
        /// shows as "Shell [7]".
        /// </summary>
        private sealed class Destination
        {
            internal readonly int Id;
            private readonly string name;

            internal Destination(int id, string value)
            {
                Id = id;
                name = value;
            }
            public override string ToString()
            {
                return name + " [" + Id + "]";
            }
        }
    }
}
