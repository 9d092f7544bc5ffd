// Stand-in for Revit's TaskDialog: prints its text to standard output and answers Ok (the default
// a user accepts with Enter).
using System;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult { None = 0, Ok = 1 }

    public class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Ok;
        }
    }
}
