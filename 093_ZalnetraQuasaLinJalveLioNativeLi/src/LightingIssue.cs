/*
 * Holds one reported problem as three internal strings for an element, an axis and a reason, with
 * no behaviour of its own.
 */
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json.Linq;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.JalveLioNative.LightingDim
{
    sealed class LightingIssue { internal string Element, Axis, Reason; }
}
