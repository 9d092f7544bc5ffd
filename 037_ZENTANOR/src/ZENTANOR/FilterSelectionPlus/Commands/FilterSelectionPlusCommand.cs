/*
 * Revit external command that checks for an open model, then hands control to
 * FilterSelectionPlusSession.ShowOrActivate. The manual transaction mode means Revit opens no
 * transaction for this command. Every exception is caught, copied into message and passed with its
 * full text to ZalnetraUi.ShowReport, so Revit sees Failed rather than an unhandled error.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZENTANOR.FilterSelectionPlus.Revit;

namespace ZENTANOR.FilterSelectionPlus.Commands
{
    /// <summary>
    /// Opens or activates the Filter Selection+ workspace.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class FilterSelectionPlusCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                UIApplication uiApplication = commandData == null
                    ? null
                    : commandData.Application;
                // A missing command context and a missing active document both get the same
                // informational message and end as Cancelled, not Failed.
                if (uiApplication == null || uiApplication.ActiveUIDocument == null)
                {
                    Rocks.ArrayFamilyByPath.ZalnetraUi.ShowMessage(
                        null,
                        "Filter Selection+",
                        "No Open Model",
                        "Open a Revit model before running Filter Selection+.",
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return Result.Cancelled;
                }

                // When ShowOrActivate returns false, the command ends as Cancelled.
                return FilterSelectionPlusSession.ShowOrActivate(uiApplication)
                    ? Result.Succeeded
                    : Result.Cancelled;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(
                    null,
                    "Filter Selection+",
                    "Error Details",
                    exception.ToString());
                return Result.Failed;
            }
        }
    }
}
