/*
 * Edits a batch category's coding template: an ordered list of code parts plus the parameters that
 * receive the Data Code, Type Code and optional fingerprint, and the short hash digit count. Parts
 * are held in a list copied from the saved template, so adding, removing and reordering never
 * changes saved.Parts; individual parts are replaced with new objects from CodePartDialog. Accept
 * checks the choices and only then publishes Template with an OK result. Pasted issued codes
 * collect in Imported whether or not the template is accepted.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal sealed class BatchCodingTemplateDialog : CodingWindow
    {
        private readonly BatchField[] fields;
        private readonly System.Collections.Generic.List<CodePart> parts;
        private readonly DataGridView grid;
        private readonly BatchParameterPicker data;
        private readonly BatchParameterPicker type;
        private readonly BatchParameterPicker fingerprint;
        private readonly TextBox digits;
        private readonly Label status;
        internal CodingTemplate Template { get; private set; }
        /// <summary>
        /// Grows with each successful paste and starts empty, never null.
        /// </summary>
        internal CodeRecord[] Imported { get; private set; }
        /// <summary>
        /// -1 when nothing is selected; otherwise also an index into parts, because ShowParts adds
        /// rows in list order.
        /// </summary>
        private int Selected { get { return grid.CurrentRow == null ? -1 : grid.CurrentRow.Index; } }
        /// <summary>
        /// Opens on the saved template of the batch's category; the batch number parameter is
        /// offered as a code part source but never as an output, so coding cannot move a piece
        /// out of its batch.
        /// </summary>
        internal BatchCodingTemplateDialog(string batch, BatchField[] fields, BatchField membership, CodingTemplate saved)
            : base("Coding Template", new System.Drawing.Size(1032, 640), new[] { 28, 8, 0, 8, 36, 8, 24, 32, 8, 28, 8, 36 })
        {
            this.fields = fields;
            parts = new System.Collections.Generic.List<CodePart>(saved.Parts);
            Imported = new CodeRecord[0];
            Body.Controls.Add(BatchLayout.Label("Batch " + batch, true), 0, 0);
            grid = Grid("Source parameter", "Value format", "Unit", "Separator / text", "In type prefix", "In short hash");
            grid.Columns[0].FillWeight = 200f;
            grid.CellDoubleClick += PartDoubleClicked;
            Body.Controls.Add(grid, 0, 2);
            TableLayoutPanel partActions = BatchLayout.ActionRow("Add Part", "Edit Part", "Move Up", "Move Down", "Remove Part", "Dynamo Preset");
            Wire(partActions, 0, AddPart);
            Wire(partActions, 1, EditSelected);
            Wire(partActions, 2, MoveUp);
            Wire(partActions, 3, MoveDown);
            Wire(partActions, 4, RemoveSelected);
            Wire(partActions, 5, ResetPreset);
            Body.Controls.Add(partActions, 0, 4);
            // The membership field is left out of the output pickers; without a membership field
            // every parameter is offered.
            BatchField[] outputs = fields.Where(field => membership == null || field.Key != membership.Key).ToArray();
            data = Picker("Data Code output", outputs, saved.DataCode);
            type = Picker("Type Code output", outputs, saved.TypeCode);
            fingerprint = Picker("Fingerprint output (optional)", outputs, saved.Fingerprint);
            digits = Input(saved.Digits.ToString(System.Globalization.CultureInfo.InvariantCulture));
            TableLayoutPanel options = BatchLayout.Table(7, 2);
            // Even columns of the 7 take 25% each for the four options; odd columns are fixed
            // 8-pixel gaps, matching the columns 0, 2, 4 and 6 passed to AddOption.
            for (int column = 0; column < 7; column++)
                options.ColumnStyles.Add(column % 2 == 1 ? new ColumnStyle(SizeType.Absolute, 8f) : new ColumnStyle(SizeType.Percent, 25f));
            BatchLayout.Heights(options, 24, 32);
            AddOption(options, 0, "Data Code output", data);
            AddOption(options, 2, "Type Code output", type);
            AddOption(options, 4, "Fingerprint output (optional)", fingerprint);
            AddOption(options, 6, "Short hash digits", digits);
            Body.Controls.Add(options, 0, 6);
            // The option table spans the label row and the input row of the body.
            Body.SetRowSpan(options, 2);
            status = BatchLayout.Label("");
            Body.Controls.Add(status, 0, 9);
            TableLayoutPanel actions = BatchLayout.ActionRow("Paste Issued Codes", "Preview Codes", "Cancel");
            Wire(actions, 0, Import);
            AcceptButton = Wire(actions, 1, Accept);
            Button cancel = (Button)actions.Controls[2];
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            Body.Controls.Add(actions, 0, 11);
            ShowParts(0);
            Complete(new System.Drawing.Size(832, 560));
        }
        private static void AddOption(TableLayoutPanel options, int column, string label, Control input)
        {
            options.Controls.Add(BatchLayout.Label(label), column, 0);
            options.Controls.Add(input, column, 1);
        }
        internal static TextBox Input(string text)
        {
            return new TextBox { Text = text, Dock = DockStyle.Top, Margin = Padding.Empty };
        }
        /// <summary>
        /// Number parts show their pattern and unit. Edge parts hide the separator and both flags,
        /// so only the literal is shown; for other parts a separator "-" and literal "L" read "-
        /// L".
        /// </summary>
        private void ShowParts(int selected)
        {
            grid.Rows.Clear();
            foreach (CodePart part in parts)
            {
                bool edge = part.Value == CodeValue.Edge;
                grid.Rows.Add(
                    part.Source.Label,
                    part.Value == CodeValue.Number ? "Number · " + part.NumberFormat : part.Value.ToString(),
                    part.Value == CodeValue.Number ? part.Unit.ToString() : "",
                    (edge ? "" : part.Separator + "  ") + part.Literal,
                    !edge && part.InTypePrefix ? "Yes" : "",
                    !edge && part.InShortHash ? "Yes" : "");
            }
            if (selected >= 0 && selected < grid.RowCount)
                grid.CurrentCell = grid.Rows[selected].Cells[0];
        }
        private void EditPart(int index)
        {
            // A negative index means a new part; the existing part is passed for edits, and Cancel
            // leaves the list untouched.
            using (CodePartDialog dialog = new CodePartDialog(fields, index < 0 ? new CodePart() : parts[index]))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                if (index < 0)
                {
                    // The new part goes at the end, so its index is the count before the add.
                    index = parts.Count;
                    parts.Add(dialog.Part);
                }
                else parts[index] = dialog.Part;
                ShowParts(index);
            }
        }
        private void MovePart(int step)
        {
            int index = Selected, target = index + step;
            // Moves that would leave the list, such as moving row 0 up (target -1), do nothing.
            if (index < 0 || target < 0 || target >= parts.Count) return;
            CodePart part = parts[index];
            parts.RemoveAt(index);
            parts.Insert(target, part);
            ShowParts(target);
        }
        private void ResetPreset()
        {
            // Replaces every part with the preset built from these fields. The Data and Type
            // pickers change only when the preset names them; the fingerprint and digits stay as
            // they were.
            CodingTemplate preset = CodingTemplate.FromDynamo(fields);
            parts.Clear();
            parts.AddRange(preset.Parts);
            if (preset.DataCode != null) data.SelectedItem = preset.DataCode;
            if (preset.TypeCode != null) type.SelectedItem = preset.TypeCode;
            ShowParts(0);
        }
        private void Import()
        {
            using (CodingTextDialog dialog = new CodingTextDialog("Paste Issued Codes",
                "Paste Excel data rows in order: Data Code, then Type Code.", "", true))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Blank lines are dropped, but a line of only spaces stays as a one-cell row
                    // and fails the check below.
                    string[][] rows = dialog.Value.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(line => line.Split('\t')).ToArray();
                    // The paste is all or nothing: one bad row throws before anything is added,
                    // and the message goes to the status line.
                    if (rows.Any(row => row.Length != 2 || row.Any(string.IsNullOrWhiteSpace)))
                        throw new FormatException("Each pasted row needs a Data Code and Type Code in separate columns.");
                    // Columns are taken as Data Code then Type Code, trimmed, and appended to
                    // earlier pastes; the status shows the running total.
                    Imported = Imported.Concat(rows.Select(row => new CodeRecord(row[0].Trim(), row[1].Trim(), "", null))).ToArray();
                    status.Text = Imported.Length + " issued entries added for this preview.";
                }
                catch (FormatException error) { status.Text = error.Message; }
            }
        }
        /// <summary>
        /// Checks run in order, and the first failure writes its message to the status line and
        /// keeps the dialog open: positive digit count, both required outputs, distinct output
        /// keys, then no part reading from an output, whether as its source or as its zero-when-off
        /// parameter.
        /// </summary>
        private void Accept()
        {
            CodingTemplate result = new CodingTemplate
            {
                DataCode = data.SelectedItem as BatchField,
                TypeCode = type.SelectedItem as BatchField,
                Fingerprint = fingerprint.SelectedItem as BatchField,
                Parts = parts.ToArray()
            };
            int digitCount;
            if (!int.TryParse(digits.Text, out digitCount) || digitCount <= 0)
            {
                status.Text = "Enter the number of decimal digits in the short hash.";
                return;
            }
            if (result.DataCode == null || result.TypeCode == null)
            {
                status.Text = "Choose the Data Code and Type Code outputs.";
                return;
            }
            // Duplicate keys among the outputs shrink the distinct count below the full count.
            if (result.Outputs().Select(field => field.Key).Distinct().Count() != result.Outputs().Count())
            {
                status.Text = "Choose a separate parameter for each output value.";
                return;
            }
            if (parts.Any(part => result.Outputs().Any(field => field.Key == part.Source.Key ||
                (part.ZeroWhenOff != null && field.Key == part.ZeroWhenOff.Key))))
            {
                status.Text = "Use input parameters separately from the output parameters.";
                return;
            }
            result.Digits = digitCount;
            Template = result;
            DialogResult = DialogResult.OK;
        }
        private void PartDoubleClicked(object sender, DataGridViewCellEventArgs args)
        {
            if (args.RowIndex >= 0) EditPart(args.RowIndex);
        }
        private void AddPart()
        {
            EditPart(-1);
        }
        private void EditSelected()
        {
            if (Selected >= 0) EditPart(Selected);
        }
        private void MoveUp()
        {
            MovePart(-1);
        }
        private void MoveDown()
        {
            MovePart(1);
        }
        private void RemoveSelected()
        {
            int index = Selected;
            if (index < 0) return;
            parts.RemoveAt(index);
            // Selects the row that moved into the removed slot, or the new last row. For example,
            // removing index 2 of 3 selects index 1; emptying the list gives -1, so nothing is
            // selected.
            ShowParts(Math.Min(index, parts.Count - 1));
        }
    }
}
