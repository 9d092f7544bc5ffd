/*
 * Defines the floor-layer option enums for the parameter source and the thickness position; saved
 * session state stores their 0 and 1 values.
 */
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    internal enum FloorLayersParameterSource
    {
        ZalnetraDefault = 0,
        ExistingProjectParameter = 1
    }

    internal enum ThicknessPlacement
    {
        Start = 0,
        End = 1
    }
}
