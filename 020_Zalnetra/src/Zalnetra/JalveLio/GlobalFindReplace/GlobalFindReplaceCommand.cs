/*
 * Opens the find-and-replace window for the active Revit document and keeps live sessions in a
 * static list. Execute and RunFromPyRevit both go through Open. Open drops released sessions and
 * shows an existing session for the same document, or else creates, tracks, initializes and shows
 * a new controller. StopInApiContext asks every session to release, removes the released ones, and
 * reports whether all are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    [Transaction(TransactionMode.Manual)]
    public sealed class GlobalFindReplaceCommand : IExternalCommand
    {
        static readonly List<FindController> sessions = new List<FindController>();

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                Open(data.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        public static void RunFromPyRevit(UIApplication app)
        {
            Open(app);
        }

        public static bool IsQuiescent()
        {
            return sessions.All(s => s.Released);
        }

        public static bool StopInApiContext()
        {
            // Releasing iterates over a snapshot, so the list may change while sessions are
            // released.
            foreach (FindController session in sessions.ToArray())
                session.TryRelease();
            sessions.RemoveAll(s => s.Released);
            return IsQuiescent();
        }

        internal static void Track(FindController controller)
        {
            if (!sessions.Contains(controller))
                sessions.Add(controller);
        }

        static void Open(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null)
                throw new InvalidOperationException("Open a Revit document first.");
            sessions.RemoveAll(s => s.Released);
            var existing = sessions.FirstOrDefault(s => FindDocumentIdentity.Same(s.Document, app.ActiveUIDocument.Document));
            if (existing != null)
            {
                // A matching session that is closed but not yet released cannot be shown again, so
                // the user is asked to retry.
                if (existing.Closed)
                    throw new InvalidOperationException("Previous tool cleanup is still pending. Retry when Revit is idle.");
                existing.Show();
            }
            else
            {
                // The controller is tracked before Initialize. If Initialize or Show throws, it is
                // released and the exception is rethrown to Execute, which returns its message.
                var controller = new FindController(app, null, null);
                Track(controller);
                try
                {
                    controller.Initialize();
                    controller.Show();
                }
                catch
                {
                    controller.TryRelease();
                    throw;
                }
            }
        }
    }
}
