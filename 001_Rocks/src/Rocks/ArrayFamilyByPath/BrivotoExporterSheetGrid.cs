/*
 * A DataGridView subclass whose constructor turns on double buffering and full repainting on
 * resize, to cut flicker while drawing.
 */
using System.Windows.Forms;

namespace Rocks.ArrayFamilyByPath
{
    internal sealed class BrivotoExporterSheetGrid : DataGridView
    {
        internal BrivotoExporterSheetGrid()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.ResizeRedraw, true);
        }
    }
}
