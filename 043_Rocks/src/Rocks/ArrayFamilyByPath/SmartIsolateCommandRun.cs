using System;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using View = Autodesk.Revit.DB.View;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The Smart Isolate button: in a view this tool has isolated it restores the recorded baseline;
    /// otherwise it isolates the selection, as elements or categories, temporarily in the active view.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SmartIsolateCommand : IExternalCommand
    {
        private const string ToolName = "Smart Isolate";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            // There is no active document when no project is open.
            if (uiDocument == null)
            {
                message = "Open a Revit document before running Smart Isolate.";
                return Result.Failed;
            }
            Document document = uiDocument.Document;
            View view = document.ActiveView;
            try
            {
                string detail;
                // The view is validated before either path, so an unsupported view is neither
                // restored nor isolated.
                if (!SmartIsolateService.TryValidateView(view, out detail))
                {
                    ZalnetraUi.ShowMessage(null, ToolName, "View Not Supported", detail, MessageBoxIcon.Warning);
                    return Result.Cancelled;
                }
                // Ownership is checked before the selection is read, so running again in an
                // isolated view always restores it, whatever is selected.
                if (SmartIsolateSession.Owns(document, view))
                {
                    bool restored = SmartIsolateService.Restore(document, view, out detail);
                    ZalnetraUi.ShowMessage(null, ToolName, restored ? "View Restored" : "View Not Restored", detail,
                        restored ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    return restored ? Result.Succeeded : Result.Cancelled;
                }

                SmartIsolateContext context = SmartIsolateService.Collect(uiDocument);
                // An empty candidate set stops the command before the dialog is shown.
                if (context.Candidates.Count == 0)
                {
                    ZalnetraUi.ShowMessage(null, ToolName, "Nothing To Isolate",
                        "Select the elements to isolate in the current view, then run Smart Isolate again.", MessageBoxIcon.Warning);
                    return Result.Cancelled;
                }
                SmartIsolateApplyResult result;
                using (SmartIsolateChooserForm form = new SmartIsolateChooserForm(context))
                {
                    if (form.ShowDialog() != DialogResult.OK)
                        return Result.Cancelled;
                    // Apply runs inside the using block because Mode and CategoryIds are read from
                    // the form before it is disposed.
                    result = SmartIsolateService.Apply(document, view, context, form.Mode, form.CategoryIds);
                }
                detail = result.Detail;
                if (result.Applied)
                    detail += " Isolated: " + result.TargetCount + ".";
                if (result.SkippedCount > 0)
                    detail += " Skipped: " + result.SkippedCount + ".";
                ZalnetraUi.ShowMessage(null, ToolName, result.Applied ? "View Isolated" : "Nothing Isolated", detail,
                    result.Applied ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // Nothing applied returns Cancelled, not Failed, because the user has already been
                // told through the message box.
                return result.Applied ? Result.Succeeded : Result.Cancelled;
            }
            catch (Exception exception)
            {
                // Revit shows this message for a Failed result, while the report carries the full
                // exception.
                message = exception.Message;
                ZalnetraUi.ShowReport(null, ToolName, "Error Details", exception.ToString());
                return Result.Failed;
            }
        }
    }
}
