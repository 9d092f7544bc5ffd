/*
 * Revit command entry point: it passes the UI application to the exporter window manager and maps
 * the outcome to a Revit result.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// In Manual mode, Revit opens no transaction around Execute, so any model changes must manage
    /// their own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SmartExporterCommand : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            try
            {
                SmartExporterWindowManager.ShowOrActivate(commandData.Application);
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // A Revit cancellation is reported as Cancelled, without an error message or
                // details report.
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                // Any other exception fills Revit's failure message and shows the full exception
                // text in a details report before returning Failed.
                message = exception.Message;
                ZalnetraUi.ShowReport(null, "BRIVOTO Exporter", "Error Details", exception.ToString());
                return Result.Failed;
            }
        }
    }
}
