/*
 * Declares three small enumerations for Smart Isolate: a choice between selected elements and
 * selected categories, four transaction outcomes, and three ways to apply a run.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using FormsPoint = System.Drawing.Point;

namespace Rocks.ArrayFamilyByPath
{
    internal enum SmartIsolateMode
    {
        SelectedElements = 0,
        SelectedCategories = 1
    }

    internal enum SmartIsolateTransactionOutcome
    {
        Committed = 0,
        RolledBack = 1,
        Pending = 2,
        Failed = 3
    }

    internal enum SmartIsolateRunDecision
    {
        Apply = 0,
        ApplyOverExistingRevitState = 1,
        ReplaceOwnedRun = 2,
    }
}
