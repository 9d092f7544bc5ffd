// Stand-in for Revit's TaskDialog: prints its text to standard output and answers with the first
// button or command link it offers (the default a user accepts with Enter).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    public class TaskDialog : IDisposable
    {
        /// <summary>Stand-in only: what the next dialogs answer, in order (the host and tests set it); empty means the default.</summary>
        public static readonly Queue<TaskDialogResult> Answers = new Queue<TaskDialogResult>();

        private readonly List<TaskDialogCommandLinkId> links = new List<TaskDialogCommandLinkId>();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public bool TitleAutoPrefix { get; set; } = true;
        public bool WasVerificationChecked() => false;

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => AddCommandLink(id, text, null);
        public void AddCommandLink(TaskDialogCommandLinkId id, string text, string supportingText)
        {
            links.Add(id);
            Console.WriteLine("  [" + id + "] " + text + (string.IsNullOrEmpty(supportingText) ? "" : " - " + supportingText));
        }

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + Title + ": " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? "" : "\n" + MainContent));
            if (Answers.Count > 0) return Answers.Dequeue();
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            if (links.Count > 0) return (TaskDialogResult)(int)links[0];
            foreach (TaskDialogCommonButtons b in new[] { TaskDialogCommonButtons.Ok, TaskDialogCommonButtons.Yes, TaskDialogCommonButtons.Retry, TaskDialogCommonButtons.Close, TaskDialogCommonButtons.No, TaskDialogCommonButtons.Cancel })
                if ((CommonButtons & b) != 0) return (TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString());
            return TaskDialogResult.Ok;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();

        public void Dispose() { }
    }
}
