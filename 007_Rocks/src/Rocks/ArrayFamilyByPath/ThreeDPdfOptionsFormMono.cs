using System;
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Shim for Mono's Windows Forms, which closes a modal form as soon as a button hands it its
    /// DialogResult, before the button's Click handlers run (Windows Forms closes it after them,
    /// unless a handler set None again). An Export that ValidateAndClose has not accepted yet is
    /// held, and the form closes once it has.
    /// </summary>
    internal sealed partial class ThreeDPdfOptionsForm
    {
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK && Options == null)
            {
                e.Cancel = true;
                BeginInvoke((Action)(() => { if (Options != null) DialogResult = DialogResult.OK; }));
            }

            base.OnFormClosing(e);
        }
    }
}
