/*
 * Opens one alignment window per Revit document, from Execute or from RunFromPyRevit, and tracks
 * the controllers in a static list. Asking again for the same document shows the existing
 * controller. StopInApiContext tries to release every tracked controller and reports whether all
 * of them are released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.AnnotationAlign
{
    [Transaction(TransactionMode.Manual)]
    public sealed class AnnotationAlignCommand : IExternalCommand
    {
        /// <summary>
        /// Shared by all calls in the process; a controller stays listed until it reports Released
        /// and a pruning call runs.
        /// </summary>
        static readonly List<AlignController> sessions = new List<AlignController>();
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try { Open(data.Application); return Result.Succeeded; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
        public static void RunFromPyRevit(UIApplication app) { Open(app); }
        public static bool IsQuiescent() { return sessions.All(s => s.Released); }
        public static bool StopInApiContext()
        {
            // Release is tried on a snapshot; any controller still not released stays listed and
            // makes the result false.
            foreach (var s in sessions.ToArray()) s.TryRelease();
            sessions.RemoveAll(s => s.Released);
            return IsQuiescent();
        }
        static void Open(UIApplication app)
        {
            if (app == null || app.ActiveUIDocument == null) throw new InvalidOperationException("Open a document first.");
            sessions.RemoveAll(s => s.Released);
            var existing = sessions.FirstOrDefault(s => s.Document.Equals(app.ActiveUIDocument.Document));
            // A controller that is closed but not yet released blocks a new window for that
            // document until cleanup finishes.
            if (existing != null) { if (existing.Closed) throw new InvalidOperationException("Tool cleanup is pending. Retry when idle."); existing.Show(); return; }
            var controller = new AlignController(app, null, null);
            Track(controller);
            // If Initialize or Show throws, the controller is released and the exception is
            // rethrown, and Execute turns it into a failed result carrying the message.
            try { controller.Initialize(); controller.Show(); }
            catch { controller.TryRelease(); throw; }
        }
        /// <summary>
        /// Tracking the same controller twice has no effect.
        /// </summary>
        internal static void Track(AlignController c) { if (!sessions.Contains(c)) sessions.Add(c); }
    }
}
