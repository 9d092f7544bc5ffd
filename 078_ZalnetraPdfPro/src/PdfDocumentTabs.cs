using System.Drawing;
using System.Windows.Forms;

namespace Zalnetra.PdfPro
{
    /// <summary>
    /// The open documents, one tab each (the form draws the tabs). The strip behind the tabs takes
    /// the control's BackColor, which a plain TabControl leaves to the system.
    /// </summary>
    internal sealed class PdfDocumentTabs : TabControl
    {
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using (var brush = new SolidBrush(BackColor)) e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
