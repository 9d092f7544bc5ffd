/*
 * Declares the choices for dimension cleanup: which fix to apply, or both, and how the dimensions
 * are chosen.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Zalnetra.ZeroDimensionCleaner
{
    internal enum DimensionCleanAction
    {
        RemoveZeros,
        ResolveClashes,
        Both
    }

    internal enum DimensionCleanScope
    {
        PickDimensions,
        Preselected,
        WindowSelect
    }
}
