using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// A Python task run through the IronPython engine loaded in Revit's session, reached by
    /// reflection as Dynamo is. The elements the selection route gives are run in batches, one per
    /// Step and each in its own transaction, so a cancel between batches keeps the batches done.
    /// The script sees __revit__, doc, uidoc, elements (this batch) and report.
    /// </summary>
    internal sealed class PythonRun : IDisposable {
        internal const int BatchSize = 100;
        private readonly UIApplication app;
        private readonly TaskPackage task;
        private readonly Action<string> report;
        private readonly List<ElementId> elements;
        private readonly string folder;
        private readonly object engine;
        private int next;
        private bool ran;

        internal PythonRun(UIApplication app, TaskPackage task, string route, Action<string> report) {
            this.app = app; this.task = task; this.report = report;
            Type python = EngineType();
            elements = Select(app.ActiveUIDocument, route);
            // The batch count rounds up, and an empty run counts as one batch. For example, 250
            // elements give (250 + 99) / 100 = 3 batches, and 0 elements give 1.
            report(task.Name + ": " + elements.Count + " elements in " + Math.Max(1, (elements.Count + BatchSize - 1) / BatchSize) + " batches.");
            folder = TaskStorage.Materialize(task);
            // The folder is materialized before the engine exists. If engine creation or
            // SetSearchPaths fails, Dispose can never be reached, so the folder is removed here
            // and the exception is rethrown.
            try {
                engine = python.GetMethod("CreateEngine", Type.EmptyTypes).Invoke(null, null);
                Call(engine, "SetSearchPaths", new List<string> { folder });
            } catch { TaskStorage.RemoveRun(folder); throw; }
        }

        /// <summary>
        /// This takes the first loaded assembly named IronPython that has the hosting type, and
        /// throws when there is none.
        /// </summary>
        private static Type EngineType() {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                if (assembly.GetName().Name != "IronPython") continue;
                Type type = assembly.GetType("IronPython.Hosting.Python", false);
                if (type != null) return type;
            }
            throw new InvalidOperationException("No IronPython engine is loaded in this Revit session, so Python tasks cannot run.");
        }

        private static List<ElementId> Select(UIDocument document, string route) {
            if (route == "Pick elements") return document.Selection.PickObjects(ObjectType.Element, "Pick the elements for the task").Select(r => r.ElementId).ToList();
            if (route == "Pick area") return document.Selection.PickElementsByRectangle("Pick the area for the task").Select(e => e.Id).ToList();
            // Any route other than the two pick routes uses the current selection.
            return document.Selection.GetElementIds().ToList();
        }

        /// <summary>
        /// Runs the next batch (a run with no elements runs once) and returns true when none is
        /// left. A batch that throws is rolled back.
        /// </summary>
        internal bool Step() {
            // The ran flag lets a run with no elements execute the script exactly once with an
            // empty batch.
            if (ran && next >= elements.Count) return true;
            Document document = app.ActiveUIDocument.Document;
            // Ids that no longer resolve are dropped, so a batch may hold fewer than BatchSize
            // elements.
            var batch = elements.Skip(next).Take(BatchSize).Select(document.GetElement).Where(e => e != null).ToList();
            using (var transaction = new Transaction(document, "ZENTANOR task: " + task.Name)) {
                if (transaction.Start() != TransactionStatus.Started) throw new InvalidOperationException("Cannot start task changes.");
                // A new scope for each batch keeps variables from an earlier batch from carrying
                // over.
                object scope = Call(engine, "CreateScope");
                Call(scope, "SetVariable", "__revit__", app); Call(scope, "SetVariable", "doc", document);
                Call(scope, "SetVariable", "uidoc", app.ActiveUIDocument); Call(scope, "SetVariable", "elements", batch);
                Call(scope, "SetVariable", "report", report);
                // The task's entry path uses '/' and is converted to the local separator.
                Call(engine, "ExecuteFile", Path.Combine(folder, task.Entry.Replace('/', Path.DirectorySeparatorChar)), scope);
                if (transaction.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Task changes were not committed.");
            }
            // The position moves only after a commit, so a batch that throws leaves it where it
            // was.
            ran = true; next = Math.Min(elements.Count, next + BatchSize);
            if (next < elements.Count) report("Batch done: " + next + " of " + elements.Count + " elements.");
            return next >= elements.Count;
        }

        private static object Call(object target, string name, params object[] args) {
            // Methods are matched by name and argument count only, and the first non-generic match
            // wins.
            MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == name && !m.IsGenericMethod && m.GetParameters().Length == args.Length);
            if (method == null) throw new NotSupportedException("This IronPython version does not expose " + name + ".");
            // The inner exception is rethrown so callers see the script's own error, not the
            // reflection wrapper.
            try { return method.Invoke(target, args); } catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public void Dispose() {
            // The run folder is removed even when the runtime shutdown throws.
            try { object runtime = engine.GetType().GetProperty("Runtime").GetValue(engine, null); Call(runtime, "Shutdown"); }
            finally { TaskStorage.RemoveRun(folder); }
        }
    }
}
