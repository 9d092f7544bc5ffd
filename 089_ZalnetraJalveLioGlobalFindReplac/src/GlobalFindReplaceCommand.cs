/*
 * Revit command entry point that opens the find-and-replace window for the active document, or
 * shows the existing one. Live controllers are kept in a static list shared across invocations, at
 * most one per document identity. `Execute` and `RunFromPyRevit` both go through `Open`.
 * `IsQuiescent` and `StopInApiContext` let a host check for and release open sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    [Transaction(TransactionMode.ReadOnly)]
    public sealed class GlobalFindReplaceCommand : IExternalCommand
    {
        private static readonly List<FindController> sessions = new List<FindController>();

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try { Open(data.Application); return Result.Succeeded; }
            catch (Exception error) { message = error.Message; return Result.Failed; }
        }

        public static void RunFromPyRevit(UIApplication app)
        {
            Open(app);
        }

        public static bool IsQuiescent()
        {
            // Returns true for an empty list.
            return sessions.All(session => session.Released);
        }

        public static bool StopInApiContext()
        {
            // Iterates over a copy, releases every session, removes the released ones, and reports
            // whether any remain unreleased.
            foreach (FindController session in sessions.ToArray())
                session.TryRelease();
            sessions.RemoveAll(session => session.Released);
            return IsQuiescent();
        }

        internal static void Track(FindController controller)
        {
            if (!sessions.Contains(controller))
                sessions.Add(controller);
        }

        private static void Open(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null)
                throw new InvalidOperationException("Open a Revit document first.");
            // Prunes released sessions, then reuses a session for the same document. A session
            // that is closed but not yet released blocks a new one.
            sessions.RemoveAll(session => session.Released);
            FindController current = sessions.FirstOrDefault(session =>
                FindDocumentIdentity.Same(session.Document, app.ActiveUIDocument.Document));
            if (current != null)
            {
                if (current.Closed)
                    throw new InvalidOperationException("Previous tool cleanup is still pending. Retry when Revit is idle.");
                current.Show();
                return;
            }
            // The controller is tracked before Initialize, so if Initialize or Show throws it is
            // released before the error reaches `Execute`.
            FindController controller = new FindController(app, null, null);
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
