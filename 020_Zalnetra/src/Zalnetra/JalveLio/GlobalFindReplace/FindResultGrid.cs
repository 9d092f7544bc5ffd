/*
 * A DataGridView with double buffering turned on, which reduces repaint flicker.
 */
using System.Windows.Forms;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindResultGrid : DataGridView
    {
        internal FindResultGrid()
        {
            DoubleBuffered = true;
        }
    }
}
