// Tiny tool runtimes built here, under the entry type names their wrappers give; each records what
// the wrapper handed it, so the tests can see how the wrapper dispatched.
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Zalnetra.JalveLio.GlobalFindReplace
{
    // Kind "native": the wrapper creates the entry type and runs it as an external command.
    public sealed class GlobalFindReplaceCommand : IExternalCommand
    {
        public static int Runs;
        public static bool Quiet = true, Clean = true;
        public static bool IsQuiescent() => Quiet;
        public static bool StopInApiContext() => Clean;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Runs++;
            message = "ran on " + commandData.Application.ActiveUIDocument.Document.Title;
            return Result.Succeeded;
        }
    }
}

namespace Zalnetra.JalveLio.MirrorCheck
{
    // Kind "static" with one command: the wrapper calls the static entry method without a direction.
    public static class MirrorCheckCommand
    {
        public static UIApplication RanOn;
        public static void RunFromPyRevit(UIApplication application) => RanOn = application;
        public static void RunFromPyRevit(UIApplication application, int direction) => throw new InvalidOperationException("No direction is expected.");
        public static bool IsQuiescent() => true;
        public static bool StopInApiContext() => true;
    }
}

namespace Zalnetra.ViewHistoryNavigation
{
    // Kind "history": two commands call the static entry with a direction; the session travels as state.
    public static class ViewHistoryApplication
    {
        public static readonly List<int> Steps = new List<int>();
        public static UIControlledApplication Attached;
        public static object Remembered, Restored;

        public static void NavigateFromScript(UIApplication application, int direction) => Steps.Add(direction);
        public static void StartAttached(UIControlledApplication application) => Attached = application;
        public static byte[] ExportSession(Func<object, string> token) => Encoding.UTF8.GetBytes(token(Remembered));
        public static void ImportSession(byte[] session, Func<string, object> resolve) => Restored = resolve(Encoding.UTF8.GetString(session));
        public static bool IsQuiescent() => true;
        public static bool StopInApiContext() => true;
    }
}

namespace Zalnetra.PlaneAlignmentCheck
{
    // Kind "legacy-modeless": a static entry with no cleanup hook.
    public static class PlaneAlignmentEntry
    {
        public static int Runs;
        public static void Execute(UIApplication application) => Runs++;
    }
}
