/*
 * Asks for a Revit sheet set name, using a title, instruction, starting text and button caption
 * that the caller supplies. The action button rejects blank or whitespace input with a report and
 * keeps the dialog open. Otherwise it stores the trimmed text and closes with DialogResult.OK.
 * Cancel closes through the button's DialogResult and leaves SheetSetName null.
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
            // Sizes below are written for 96 DPI and are scaled to the current display DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            ClientSize = new Size(560, 190);
            MinimumSize = new Size(460, 190);
            MaximizeBox = true;
            MinimizeBox = true;
            StartPosition = FormStartPosition.CenterParent;
            ZalnetraUi.ConfigureToolForm(this, title);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(22, 18, 22, 14),
                ColumnCount = 1,
                RowCount = 3
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // 48 px for the instruction, 40 px for the text box, and the rest of the height for
            // the buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(layout);

            Label prompt = new Label { Text = instruction, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(prompt, 0, 0);

            // A null initialName shows an empty box, which the action button will then reject
            // until a name is typed.
            nameTextBox = new TextBox { Dock = DockStyle.Fill, Text = initialName ?? string.Empty };
            layout.Controls.Add(nameTextBox, 0, 1);

            // Right-to-left flow puts the first button added, the action button, at the right edge
            // with Cancel to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            layout.Controls.Add(buttons, 0, 2);
            Button okButton = new Button { Text = actionText, Width = 120, Height = 30 };
            okButton.Click += delegate
            {
                if (string.IsNullOrWhiteSpace(nameTextBox.Text))
                {
                    ZalnetraUi.ShowReport(this, title, "Name Required", "Enter a name for the Revit sheet set.");
                    return;
                }

                // Only the stored value is trimmed: "  Level 2  " becomes "Level 2".
                SheetSetName = nameTextBox.Text.Trim();
                DialogResult = DialogResult.OK;
                Close();
            };
            buttons.Controls.Add(okButton);
            Button cancelButton = new Button { Text = "Cancel", Width = 100, Height = 30 };
            cancelButton.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancelButton);

            // Enter goes through the same blank-name check as a click, and Escape acts as Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Shown += delegate
            {
                // Selecting all lets typing replace the suggested name at once.
                nameTextBox.SelectAll();
                nameTextBox.Focus();
            };
            ZalnetraUi.ApplyFonts(this);
            ZalnetraUi.StyleNote(prompt);
            ZalnetraUi.EnableResponsiveForm(this, new Size(460, 190));
        }

        /// <summary>
        /// Null until the dialog closes with OK.
        /// </summary>
        public string SheetSetName { get; private set; }
    }
}
