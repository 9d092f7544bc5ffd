using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.DoorWindowSchedules.ViewCreator
{
    /// <summary>
    /// The platform's entry for Create Openings Views: opens the modeless wizard on the active
    /// project, or brings that project's open wizard to the front.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class DoorWindowViewCreatorCommand : IExternalCommand
    {
        private static readonly Dictionary<Document, OpeningWizardSession> sessions = new Dictionary<Document, OpeningWizardSession>();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument active = commandData.Application.ActiveUIDocument;
            if (active == null || active.Document.IsFamilyDocument)
            {
                message = "Open a project to create door and window views.";
                return Result.Failed;
            }
            Document document = active.Document;
            OpeningWizardSession session;
            if (sessions.TryGetValue(document, out session) && !session.IsDisposed)
            {
                session.ShowExisting();
                return Result.Succeeded;
            }
            session = new OpeningWizardSession(document);
            sessions[document] = session;
            try { session.Open(); }
            catch (Exception exception)
            {
                session.AbortOpen();
                sessions.Remove(document);
                message = exception.Message;
                return Result.Failed;
            }
            return Result.Succeeded;
        }
    }
}
