/*
 * A DataGridView with double buffering turned on, which the protected property only allows from a
 * subclass.
 */
using System.Windows.Forms;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    internal sealed class FindResultGrid : DataGridView
    {
        internal FindResultGrid()
            : base()
        {
            DoubleBuffered = true;
        }
    }
}
