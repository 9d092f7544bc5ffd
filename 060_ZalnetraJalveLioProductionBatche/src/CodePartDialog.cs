/*
 * Edits one code part in a ten-row form and returns a new CodePart through Part when Done is
 * pressed. Inputs start from the given part's values and are paired with their labels by array
 * position, so both arrays must stay in the same order. Done refuses to finish without a source
 * parameter. Cancel leaves Part null.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal sealed class CodePartDialog : CodingWindow
    {
        /// <summary>
        /// Set only by Done, as a new object, so the part handed in is never changed.
        /// </summary>
        internal CodePart Part { get; private set; }
        internal CodePartDialog(BatchField[] fields, CodePart part) : base("Coding Part", new Size(608, 560),
            new[] { 0, 8, 28, 8, 36 })
        {
            TableLayoutPanel options = BatchLayout.Table(3, 10);
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164f));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 8f));
            options.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // One height per row for the ten inputs; the last row holds the multiline mappings
            // box.
            BatchLayout.Heights(options, 32, 32, 32, 32, 32, 32, 32, 32, 32, 0);
            BatchParameterPicker source = Picker("Source parameter", fields, part.Source);
            BatchParameterPicker zero = Picker("Use zero when off (optional)", fields, part.ZeroWhenOff);
            // Every CodeValue and CodeUnit member is offered, and the part's current value is
            // preselected.
            ComboBox mode = Choice(Enum.GetValues(typeof(CodeValue)).Cast<object>().ToArray(), part.Value);
            ComboBox unit = Choice(Enum.GetValues(typeof(CodeUnit)).Cast<object>().ToArray(), part.Unit);
            TextBox separator = BatchCodingTemplateDialog.Input(part.Separator);
            TextBox literal = BatchCodingTemplateDialog.Input(part.Literal);
            TextBox number = BatchCodingTemplateDialog.Input(part.NumberFormat);
            // Yes and No sit at indexes 1 and 0, which Done reads back with SelectedIndex == 1.
            ComboBox prefix = Choice(new object[] { "No", "Yes" }, part.InTypePrefix ? "Yes" : "No");
            ComboBox hash = Choice(new object[] { "No", "Yes" }, part.InShortHash ? "Yes" : "No");
            TextBox map = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical,
                Margin = Padding.Empty, Text = part.Map };
            Control[] inputs = { source, mode, unit, number, separator, literal, zero, prefix, hash, map };
            string[] labels =
            {
                "Source parameter", "Value format", "Number unit", "Number pattern", "Separator before part",
                "Text before value / edge letter", "Use zero when off", "In type prefix", "In short hash",
                "Mappings (value=code)"
            };
            for (int index = 0; index < inputs.Length; index++)
            {
                options.Controls.Add(BatchLayout.Label(labels[index]), 0, index);
                options.Controls.Add(inputs[index], 2, index);
            }
            Body.Controls.Add(options, 0, 0);
            Label status = BatchLayout.Label("");
            Body.Controls.Add(status, 0, 2);
            TableLayoutPanel actions = BatchLayout.ActionRow("Done", "Cancel");
            AcceptButton = Wire(actions, 0, () =>
            {
                BatchField selectedSource = source.SelectedItem as BatchField;
                if (selectedSource == null) { status.Text = "Choose the source parameter."; return; }
                // Every field is read from the controls at this moment; the optional zero-when-off
                // picker yields null when nothing is chosen.
                Part = new CodePart
                {
                    Source = selectedSource,
                    ZeroWhenOff = zero.SelectedItem as BatchField,
                    Value = (CodeValue)mode.SelectedItem,
                    Unit = (CodeUnit)unit.SelectedItem,
                    Separator = separator.Text,
                    Literal = literal.Text,
                    NumberFormat = number.Text,
                    Map = map.Text,
                    InTypePrefix = prefix.SelectedIndex == 1,
                    InShortHash = hash.SelectedIndex == 1
                };
                DialogResult = DialogResult.OK;
            });
            Button cancel = (Button)actions.Controls[1];
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            Body.Controls.Add(actions, 0, 4);
            Complete(Size.Empty);
        }
        /// <summary>
        /// The drop-down list style allows only the listed values. The selection is preselected by
        /// equality with an item, so a value not in the list leaves nothing selected.
        /// </summary>
        private static ComboBox Choice(object[] values, object selection)
        {
            ComboBox control = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Margin = Padding.Empty };
            control.Items.AddRange(values);
            control.SelectedItem = selection;
            return control;
        }
    }
}
