using System.Drawing;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.PdfPro
{
    /// <summary>The program's small questions: one line of text (or a password), or a confirmation.</summary>
    internal static class PdfInputDialog
    {
        /// <summary>Returns the text entered, or null when the user cancels.</summary>
        internal static string Ask(IWin32Window owner, string titleText, string prompt, string initial, bool password)
        {
            using (Form form = new Form())
            {
                form.ClientSize = new Size(520, 220);
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.MinimizeBox = false;
                ZalnetraUi.ConfigureToolForm(form, "BRIVOTO PDF Pro");
                Label title = new Label { Name = "inputTitle", Left = 28, Top = 24, Width = 464, Height = 28, Text = titleText };
                ZalnetraUi.StyleToolTitle(title);
                Label label = new Label { Name = "inputPrompt", Left = 28, Top = 64, Width = 464, Height = 40, Text = prompt };
                TextBox value = new TextBox { Name = "inputValue", Left = 28, Top = 108, Width = 464, Text = initial ?? string.Empty, UseSystemPasswordChar = password, AccessibleName = prompt };
                Button cancel = new Button { Name = "cancelButton", Left = 284, Top = 162, Width = 96, Height = 30, Text = "Cancel", DialogResult = DialogResult.Cancel };
                Button ok = new Button { Name = "okButton", Left = 396, Top = 162, Width = 96, Height = 30, Text = "OK", DialogResult = DialogResult.OK };
                form.Controls.AddRange(new Control[] { title, label, value, cancel, ok });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                ZalnetraUi.ApplyFonts(form);
                ZalnetraUi.EnableResponsiveForm(form, new Size(500, 268));
                DialogResult result = owner == null ? form.ShowDialog() : form.ShowDialog(owner);
                return result == DialogResult.OK ? value.Text : null;
            }
        }

        internal static bool Confirm(IWin32Window owner, string titleText, string message)
        {
            return ZalnetraUi.Confirm(owner, "BRIVOTO PDF Pro", titleText, message, "Discard");
        }
    }
}
