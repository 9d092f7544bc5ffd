/*
 * Connects the project tasks feature to a module host and to Revit. ProjectTasksModule reports its
 * identity and its single command, and it forwards start, stop and busy checks to
 * ProjectTasksRuntime. ProjectTasksCommand opens that runtime when the command runs. The exported
 * state is always empty, and import accepts only that same empty envelope.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.JalveLio.ProjectTasks
{
    public sealed class ProjectTasksModule : IZentanorModuleV1
    {
        /// <summary>
        /// Builds a new descriptor on each read. Its ModuleId must match the id that ExportState
        /// writes and ImportState checks. The minimum and maximum years are both 2020.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "project-scripts",
                    Release = "0.1.4",
                    AssemblyIdentity = typeof(ProjectTasksModule).Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "582BEB9447405F6F302C90BDA80D41F0F202F88DB611FA2D352BD8E2026F17F8",
                    ContractVersion = 1,
                    MinimumRevitYear = 2020,
                    MaximumRevitYear = 2020
                };
            }
        }

        /// <summary>
        /// EntryType is the full type name of ProjectTasksCommand, so renaming or moving that class
        /// changes the string given to the host.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new ZentanorCommandBinding[] {
                    new ZentanorCommandBinding {
                        CommandId = "project-scripts",
                        EntryType = typeof(ProjectTasksCommand).FullName
                    }};
            }
        }

        public void Start(IZentanorModuleHostV1 host)
        {
            ProjectTasksRuntime.Start(host);
        }

        public ZentanorModuleActivity GetActivity()
        {
            // Busy fills both flag arguments, and the message stays empty while the runtime is
            // idle.
            return new ZentanorModuleActivity(ProjectTasksRuntime.Busy,
                ProjectTasksRuntime.Busy,
                ProjectTasksRuntime.Busy ? "Project task running or pending." : "");
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (!ProjectTasksRuntime.Busy)
            {
                return ZentanorModuleStopDecision.Ready();
            }
            return ZentanorModuleStopDecision.Busy("Finish or cancel the current project task.");
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            return new ZentanorModuleStateEnvelope { ModuleId = "project-scripts", SchemaVersion = 1,
                Scope = "process-session", ScopeKey = "", Payload = new byte[0] };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // Accepts only the exact envelope that ExportState produces. Null or any other
            // envelope throws.
            if (state == null || state.ModuleId != "project-scripts" ||
                state.SchemaVersion != 1 || state.Scope != "process-session" ||
                state.ScopeKey != "" || state.Payload == null || state.Payload.Length != 0)
            {
                throw new InvalidOperationException("Unsupported Project Tasks session state.");
            }
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            ProjectTasksRuntime.Stop();
        }
    }

    /// <summary>
    /// In Manual mode Revit opens no transaction for this command, so any model change needs its
    /// own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ProjectTasksCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                ProjectTasksRuntime.Open(data.Application);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception from opening the runtime becomes Revit's failure message instead
                // of propagating.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Holds fields only, with no constructor or checks, so each field stays null or false until it
    /// is set.
    /// </summary>
    internal sealed class TaskRequest
    {
        internal string Action;
        internal string Revision;
        internal TaskPackage Task;
        internal IList<string> RemoveIds;
        internal bool Personal;
        internal Document Document;
    }
}
