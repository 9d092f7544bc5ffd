// Stand-in for Revit's postable commands: PostCommand queues one; the host runs it once the API
// context returns (UIApplication.RunPostedCommand, between window messages). The drawing commands
// (Detail Line, Symbolic Line) draw a chain of lines in the active view through the points picked
// ("p:x,y,z" answers, projected onto the view's plane; Esc or no answer left ends the command), each
// line committed on its own as Revit commits each one drawn.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        private RevitCommandId posted;

        /// <summary>A drawing command needs an open document (a symbolic line, a family document).</summary>
        public bool CanPostCommand(RevitCommandId commandId)
            => commandId != null && ActiveUIDocument != null && (commandId.Command != PostableCommand.SymbolicLine || ActiveUIDocument.Document.IsFamilyDocument);

        public void PostCommand(RevitCommandId commandId)
        {
            if (posted != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A command is already posted.");
            posted = commandId ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("commandId");
        }

        /// <summary>Stand-in only: the host runs the posted command when Revit gets control back.</summary>
        public void RunPostedCommand()
        {
            RevitCommandId command = posted;
            posted = null;
            if (command == null) return;
            if (bindings.TryGetValue(command.Command, out AddInCommandBinding binding)) binding.RaiseBeforeExecuted(ActiveUIDocument?.Document);
            if (command.Command == PostableCommand.DWGExportSetup) { System.Console.WriteLine("[Command] " + command.Command); return; }
            if (ActiveUIDocument == null) return;
            Document doc = ActiveUIDocument.Document;
            View view = doc.ActiveView;
            XYZ previous = null;
            while (true)
            {
                XYZ point;
                try { point = PickAnswers.Point(Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin), command.Command + ": pick the next point (Esc finishes)"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return; }
                if (previous != null)
                {
                    using (Transaction t = new Transaction(doc, command.Command == PostableCommand.DetailLine ? "Detail Line" : "Symbolic Line"))
                    {
                        t.Start();
                        Line line = Line.CreateBound(previous, point);
                        if (command.Command == PostableCommand.DetailLine) doc.Create.NewDetailCurve(view, line);
                        else doc.FamilyCreate.NewSymbolicCurve(line, SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(view.ViewDirection, view.Origin)));
                        t.Commit();
                    }
                }
                previous = point;
            }
        }
    }
}
