// Stand-in for Revit's posted commands (RevitCommandId, add-in command bindings; PostCommand in
// PostableCommands.cs): a posted command runs at the host's next idle; its binding's BeforeExecuted is
// raised first, and a command with a dialog of Revit's own (DWG export setup) then ends as the person
// closes it at once.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { DetailLine, SymbolicLine, DWGExportSetup }

    public class RevitCommandId
    {
        private RevitCommandId(PostableCommand command) { Command = command; }
        internal PostableCommand Command { get; }
        public bool CanHaveBinding => true;
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new RevitCommandId(command);
    }

    public class AddInCommandBinding
    {
        internal AddInCommandBinding(RevitCommandId id) { CommandId = id; }
        public RevitCommandId CommandId { get; }
        public event EventHandler<Events.BeforeExecutedEventArgs> BeforeExecuted;
        internal void RaiseBeforeExecuted(Autodesk.Revit.DB.Document document) => BeforeExecuted?.Invoke(this, new Events.BeforeExecutedEventArgs(document));
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class BeforeExecutedEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs
    {
        internal BeforeExecutedEventArgs(Autodesk.Revit.DB.Document document) { ActiveDocument = document; }
        public Autodesk.Revit.DB.Document ActiveDocument { get; }
    }
}
