/*
 * Revit command entry point that keeps one workset session per document in a static list shared by
 * every invocation, reusing a live session for the active document or creating one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.WorksetControl {
    [Transaction(TransactionMode.Manual)]
    public sealed class WorksetControlCommand:IExternalCommand {
        private static readonly List<WorksetSession> Sessions=new List<WorksetSession>();
        /// <summary>
        /// Any exception becomes Revit's failure message instead of propagating.
        /// </summary>
        public Result Execute(ExternalCommandData data,ref string message,ElementSet elements){ try{Open(data.Application);return Result.Succeeded;}catch(Exception ex){message=ex.Message;return Result.Failed;} }
        public static void RunFromPyRevit(UIApplication app){ Open(app); }
        public static bool IsQuiescent(){ return Sessions.All(s=>s.Released); }
        /// <summary>
        /// Releases each session, drops those now released, and returns true only when no
        /// unreleased session remains.
        /// </summary>
        public static bool StopInApiContext(){ foreach(var s in Sessions.ToArray()) s.TryRelease(); Sessions.RemoveAll(s=>s.Released); return IsQuiescent(); }
        /// <summary>
        /// Released sessions are pruned first so they are never reused; a new session that fails
        /// Initialize or Show is released before the error is rethrown.
        /// </summary>
        private static void Open(UIApplication app){ if(app==null||app.ActiveUIDocument==null) throw new InvalidOperationException("Open a project first."); Sessions.RemoveAll(s=>s.Released); var existing=Sessions.FirstOrDefault(s=>Equals(s.Document,app.ActiveUIDocument.Document)); if(existing!=null){existing.Show();return;} var session=new WorksetSession(app); Sessions.Add(session); try{session.Initialize();session.Show();}catch{session.TryRelease();throw;} }
    }
}
