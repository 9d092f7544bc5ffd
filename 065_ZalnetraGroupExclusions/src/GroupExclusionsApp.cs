/*
 * Holds the report data types and a static entry point that tracks report sessions. Execute brings
 * back an existing session for the active document or opens and tracks a new one. StopInApiContext
 * closes and releases every tracked session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.GroupExclusions
{
    public sealed class ExcludedItem
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Level { get; set; }
        public string ElementId { get; set; }
        public string Status { get; set; }
        public List<Point3> WorldBounds = new List<Point3>();
        public List<ValueRow> Details = new List<ValueRow>();
        public string OwnerViewId;
        public string SourceGroupId;
        public string SourceGroupUniqueId;
    }

    public sealed class ScanReport
    {
        /// <summary>
        /// True only while no issue is recorded; Items may still hold entries when this is false.
        /// </summary>
        public bool Complete { get { return Issues.Count == 0; } }
        public List<ExcludedItem> Items = new List<ExcludedItem>();
        public List<string> Issues = new List<string>();
        public int Examined;
    }

    public sealed class ViewChoice
    {
        public string Id;
        public string Name;
        public override string ToString() { return Name; }
    }

    public static class Entry
    {
        static readonly List<ReportSession> sessions = new List<ReportSession>();
        /// <summary>
        /// Ignores a session that is already tracked, so each session appears in the list once.
        /// </summary>
        internal static void Track(ReportSession session)
        { if(!sessions.Contains(session)) sessions.Add(session); }
        /// <summary>
        /// True for an empty list, so a cleanup with nothing tracked passes.
        /// </summary>
        public static bool IsQuiescent() { return sessions.All(s => s.IsReleased); }
        /// <summary>
        /// Each open form is allowed to close before Close is called, and every session is then
        /// released. The list is cleared only if all sessions report released; otherwise they all
        /// stay tracked.
        /// </summary>
        public static void StopInApiContext() {
            foreach (var session in sessions.ToArray())
            {
                if (!session.Closed && !session.Form.IsDisposed)
                {
                    session.Form.AllowClose = true;
                    session.Form.Close();
                }
                session.ReleaseFromApiContext();
            }
            if (!IsQuiescent()) throw new InvalidOperationException("Group Exclusions cleanup is incomplete.");
            sessions.Clear();
        }
        public static void Execute(UIApplication app)
        {
            if (app.ActiveUIDocument == null || app.ActiveUIDocument.Document.IsFamilyDocument)
                throw new InvalidOperationException("Open a Revit project first.");
            // Sessions whose window closed or was disposed are released first, but only those
            // marked Closed are dropped. A remaining session for the same document is brought
            // forward instead of opening a second window.
            foreach (var stale in sessions.ToArray().Where(s => s.Closed || s.Form.IsDisposed))
                stale.ReleaseFromApiContext();
            sessions.RemoveAll(s => s.Closed);
            var reopening = sessions.FirstOrDefault(s => s.Document.Equals(app.ActiveUIDocument.Document));
            if (reopening != null)
            {
                reopening.Form.Show();
                reopening.Form.Activate();
                return;
            }
            var session = new ReportSession(app);
            // Track runs only after Open succeeds, so a failed session is never tracked; it is
            // released and its form disposed before the exception is rethrown.
            try { session.Open(); Track(session); }
            catch { session.ReleaseFromApiContext(); session.Form.Dispose(); throw; }
        }
    }

    internal sealed class WindowOwner : IWin32Window
    {
        public IntPtr Handle { get; private set; }
        internal WindowOwner(IntPtr handle) { Handle = handle; }
    }
}
