using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Opens the modeless Smart Insulation window for the active document, its requests going to
    /// Revit through the session's external event. A second click in the same document shows the
    /// open window and resumes a request left waiting.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class SmartInsulationCommand : IExternalCommand
    {
        private static SmartInsulationForm openForm;
        private static SmartInsulationExternalEventHandler openHandler;
        private static Document openDocument;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDocument = commandData.Application.ActiveUIDocument;
            if (uiDocument == null) { message = "Open a Revit document first."; return Result.Cancelled; }
            Document document = uiDocument.Document;
            if (openForm != null && !openForm.IsDisposed)
            {
                if (SmartInsulationDocumentIdentity.Matches(openDocument, document))
                {
                    openHandler.RecoverInApiContext(commandData.Application);
                    if (!openForm.Visible) openForm.Show();
                    openForm.Activate();
                    return Result.Succeeded;
                }
                openForm.Close();
            }
            SmartInsulationExternalEventHandler handler = new SmartInsulationExternalEventHandler(document);
            SmartInsulationForm form = new SmartInsulationForm(SmartInsulationTypeStorage.Load(document));
            handler.Attach(form);
            form.RequestRaised += handler.Post;
            form.FormClosed += (sender, args) => handler.Dispose();
            openForm = form; openHandler = handler; openDocument = document;
            form.Show();
            return Result.Succeeded;
        }
    }
}
