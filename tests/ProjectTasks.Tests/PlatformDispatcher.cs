using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.JalveLio.ProjectTasks;

namespace Zalnetra.QuasaLin.ModuleHost.Native
{
    /// <summary>
    /// The platform's command dispatcher as it hands on past its signed catalog and account gate
    /// (which stay in force in the platform): the script buttons find it by this name, and the
    /// project-scripts command it dispatches is the module's manager command.
    /// </summary>
    public static class ZentanorNativeRuntime
    {
        public static string LastCommand;

        public static Result DispatchCommand(string commandId, ExternalCommandData data, ref string message, ElementSet elements)
        {
            LastCommand = commandId;
            return new ProjectTasksCommand().Execute(data, ref message, elements);
        }
    }
}
