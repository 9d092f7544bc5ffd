/*
 * Modal dialog that asks for a Revit sheet set name, prefilled with a suggested value, and exposes
 * the trimmed result through SheetSetName only after the action button accepts it. A blank or
 * whitespace-only entry is refused with a report and the dialog stays open. Cancel, Esc or closing
 * the window leaves SheetSetName null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class SheetSetNameForm : Form
    {
        private readonly TextBox nameTextBox;

        public SheetSetNameForm(string title, string instruction, string initialName, string actionText)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            // Sizes are written for 96 DPI and scaled by AutoScaleMode.Dpi on higher-DPI screens.
            ClientSize = new Size(560, 190);
            MinimumSize = new Size(460, 190);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, title);

            var layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(22, 18, 22, 14);
            layout.ColumnCount = 1;
            layout.RowCount = 3;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(layout);

            var label = new Label();
            label.Text = instruction;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            layout.Controls.Add(label, 0, 0);

            nameTextBox = new TextBox();
            nameTextBox.Dock = DockStyle.Fill;
            nameTextBox.Text = initialName ?? string.Empty;
            layout.Controls.Add(nameTextBox, 0, 1);

            var actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            // Right-to-left flow puts the first-added action button at the far right, with Cancel
            // to its left.
            actions.FlowDirection = FlowDirection.RightToLeft;
            layout.Controls.Add(actions, 0, 2);

            var ok = new Button();
            ok.Text = actionText;
            ok.Width = 120;
            ok.Height = 30;
            // Validation happens here instead of through the button's DialogResult, so an empty
            // name keeps the dialog open rather than closing it.
            ok.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(nameTextBox.Text))
                {
                    ZalnetraUi.ShowReport(this, title, "Name Required", "Enter a name for the Revit sheet set.");
                    return;
                }
                // Only trimmed text is published, so "  Level 2 Set " becomes "Level 2 Set".
                SheetSetName = nameTextBox.Text.Trim();
                DialogResult = DialogResult.OK;
                Close();
            };
            actions.Controls.Add(ok);

            var cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Width = 100;
            cancel.Height = 30;
            // Setting DialogResult lets WinForms close a modal dialog on this button without a
            // click handler.
            cancel.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;
            Shown += delegate
            {
                // Selecting the prefilled name lets the user overwrite it by typing straight away.
                nameTextBox.SelectAll();
                nameTextBox.Focus();
            };
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleNote(label);
            ZalnetraUi.EnableResponsiveForm(this, new Size(460, 190));
        }

        /// <summary>
        /// Null unless the user confirmed a non-blank name.
        /// </summary>
        public string SheetSetName { get; private set; }
    }
}
