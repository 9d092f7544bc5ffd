/*
 * Opens one batch register window per project document, either from the Revit command or from the
 * static Run entry point. An existing open session for the same document is shown again rather
 * than duplicated. Sessions sit in a static list: Released removes one, and StopInApiContext
 * closes and releases every session and clears the live cache. Open reports problems in a dialog
 * and returns false instead of letting exceptions reach Revit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.ProductionBatches
{
    [Transaction(TransactionMode.Manual)]
    public sealed class ProductionBatchesCommand : IExternalCommand
    {
        internal const string Title = "Production Batches";
        internal const string Version = "0.1.4";
        /// <summary>
        /// Static, so it persists across command invocations; a session leaves it only through
        /// Released, which may run later than Close.
        /// </summary>
        private static readonly List<BatchSession> Sessions = new List<BatchSession>();
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            // Open has already shown its own dialog when it returns false, so the command reports
            // Cancelled rather than Failed.
            return Open(data.Application) ? Result.Succeeded : Result.Cancelled;
        }
        public static void Run(UIApplication app)
        {
            Open(app);
        }

        private static bool Open(UIApplication app)
        {
            try {
                // A missing active document and a family document are both refused, because the
                // register only applies to projects.
                if (app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument) {
                    Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null,
                        "Production Batches | v" + Version, "Open a project",
                        "Open the project you want to review.");
                    return false;
                }
                Document document = app.ActiveUIDocument.Document;
                // Closed sessions are skipped, so a document whose window was closed gets a fresh
                // session rather than the stale one.
                BatchSession existing = Sessions.FirstOrDefault(s => s.Matches(document) && !s.Closed);
                if (existing != null) { existing.Show(); return true; }
                BatchSession session = new BatchSession(app, document);
                Sessions.Add(session);
                // The session is already listed when Show runs; if Show throws, the session is
                // closed before the error reaches the outer catch and its dialog.
                try { session.Show(); } catch { session.Close(); throw; }
                return true;
            } catch (System.Exception ex) {
                Rocks.ArrayFamilyByPath.ZalnetraUi.ShowReport(null,
                    "Production Batches | v" + Version, "Could not open the register", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// True only once every session has been removed from the list through Released.
        /// </summary>
        public static bool IsQuiescent() { return Sessions.Count == 0; }
        public static bool StopInApiContext()
        {
            // Loops over a copy, so the list can change while each session is closed and released.
            foreach (BatchSession session in Sessions.ToArray()) { session.Close(); session.TryRelease(); }
            RevitBatchLiveCache.Clear();
            return IsQuiescent();
        }
        internal static void Released(BatchSession session) { Sessions.Remove(session); }
    }
}
