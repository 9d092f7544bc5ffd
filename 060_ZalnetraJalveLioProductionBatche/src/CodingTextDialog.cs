/*
 * Asks for one piece of text, single-line or multiline. Value reads the text box live, so callers
 * read it after ShowDialog while the dialog is still undisposed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Zalnetra.JalveLio.ProductionBatches
{
    internal sealed class CodingTextDialog : CodingWindow
    {
        private readonly TextBox input;
        internal string Value { get { return input.Text; } }
        internal CodingTextDialog(string title, string message, string text, bool multiline) :
            base(title, new System.Drawing.Size(600, multiline ? 368 : 236), new[] { 36, 8, 0, 8, 36 })
        {
            Body.Controls.Add(BatchLayout.Label(message), 0, 0);
            // Multiline mode fills the space, scrolls both ways, keeps typed tabs and turns off
            // wrapping, so tab-separated pasted rows stay one per line.
            input = new TextBox { Dock = multiline ? DockStyle.Fill : DockStyle.Top, Text = text,
                Margin = Padding.Empty, Multiline = multiline,
                ScrollBars = multiline ? ScrollBars.Both : ScrollBars.None,
                AcceptsTab = multiline, WordWrap = !multiline };
            Body.Controls.Add(input, 0, 2);
            TableLayoutPanel actions = BatchLayout.ActionRow("Done", "Cancel");
            AcceptButton = Wire(actions, 0, () => { DialogResult = DialogResult.OK; });
            Button cancel = (Button)actions.Controls[1];
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            Body.Controls.Add(actions, 0, 4);
            Complete(Size.Empty);
        }
    }
}
