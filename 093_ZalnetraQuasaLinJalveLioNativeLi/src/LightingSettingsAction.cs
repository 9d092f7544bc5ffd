/*
 * Names the actions a lighting settings step can end with, from Cancel to PickWalls.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System.Windows.Forms;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    internal enum LightingSettingsAction
    {
        Cancel,
        Run,
        Save,
        PickType,
        AddTypes,
        PickWalls
    }
}
