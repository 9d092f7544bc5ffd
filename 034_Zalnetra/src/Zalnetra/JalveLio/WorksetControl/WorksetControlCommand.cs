/*
 * Entry point that opens or re-shows one workset session per open document, tracking sessions in a
 * static list shared by all callers. Execute and RunFromPyRevit both go through Open.
 * StopInApiContext calls TryRelease on each session, drops released ones and reports whether every
 * remaining one is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.WorksetControl
{
    [Transaction(TransactionMode.Manual)]
    public sealed class WorksetControlCommand : IExternalCommand
    {
        private static readonly List<WorksetSession> Sessions = new List<WorksetSession>();

        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try { Open(data.Application); return Result.Succeeded; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }

        public static void RunFromPyRevit(UIApplication app) { Open(app); }
        public static bool IsQuiescent() { return Sessions.All(s => s.Released); }

        public static bool StopInApiContext()
        {
            foreach (var s in Sessions.ToArray()) s.TryRelease();
            Sessions.RemoveAll(s => s.Released);
            return IsQuiescent();
        }

        private static void Open(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null)
                throw new InvalidOperationException("Open a project first.");
            // Released sessions are pruned first, so a document whose earlier session ended gets a
            // new session rather than reusing the released one.
            Sessions.RemoveAll(s => s.Released);
            var existing = Sessions.FirstOrDefault(s => object.Equals(s.Document, app.ActiveUIDocument.Document));
            if (existing != null) { existing.Show(); return; }
            var s2 = new WorksetSession(app);
            Sessions.Add(s2);
            // On failure TryRelease is called and the exception rethrown, so Execute returns its
            // message with Result.Failed.
            try { s2.Initialize(); s2.Show(); }
            catch { s2.TryRelease(); throw; }
        }
    }
}
