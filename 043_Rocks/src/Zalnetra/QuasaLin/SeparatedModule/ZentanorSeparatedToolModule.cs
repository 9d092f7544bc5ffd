/*
 * Connects the Smart Isolate tool to a module host. The module reports a fixed descriptor and one
 * command binding, starts and stops the ribbon state through ZentanorAdapterStartCoordinator, and
 * reports busy or idle by reading a private registry in SmartIsolateSession through reflection.
 * Start must run before Stop has any effect, and the host reference is kept only while the
 * coordinator still holds ownership. Saved state is a one-byte schema marker: ExportState wraps it
 * in an envelope, and ImportState checks the envelope field by field before handing the payload to
 * the codec.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Fixed identity values read by Descriptor, Commands, ExportState, ImportState and
    /// BindRibbonControl. ModuleId and CommandId are compared there as exact strings, so changing
    /// one changes which state envelopes and ribbon bindings are accepted.
    /// </summary>
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "smart-isolate";
        public const string Release = "0.2.0";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 = "5E8D0312C911D5C0993DFF953A0CE6AB7569B698A3E7EA9C120E9BDF285BB0F5";
        /// <summary>
        /// Used as both the minimum and the maximum year in Descriptor, so the module declares
        /// exactly one Revit year.
        /// </summary>
        public const int RevitYear = 2024;
        public const string CommandId = "smart-isolate";
        /// <summary>
        /// Given to the host as a plain type name; nothing in this file checks that the type
        /// exists.
        /// </summary>
        public const string EntryType = "Rocks.ArrayFamilyByPath.SmartIsolateCommand";
    }

    /// <summary>
    /// Decides whether the tool may stop by reading another class's private state through
    /// reflection. It depends on exact type and field names that are only resolved at run time.
    /// Renaming SmartIsolateSession, its static Registry field or the registry's entries field
    /// turns every check into a lasting busy result.
    /// </summary>
    internal static class ZentanorToolQuiescence
    {
        public static ZentanorModuleActivity GetActivity()
        {
            try
            {
                // Registry must be a non-public static field holding a non-null object, and that
                // object's own non-public entries field must hold a collection.
                var registry = RequiredStaticField(
                    "Rocks.ArrayFamilyByPath.SmartIsolateSession",
                    "Registry");
                // Any stored entry, i.e. a count of 1 or more, gives busy with the restore
                // message; only a count of zero gives Idle.
                if (RequiredCollectionCount(registry, "entries") != 0)
                    return Busy("Smart Isolate owns a view baseline that is required for restore.");

                return ZentanorModuleActivity.Idle;
            }
            catch (Exception exception)
            {
                // Any failure to read the state, such as a missing type or field or a null
                // registry, gives busy rather than idle. Only the exception's type name goes into
                // the detail text.
                return Busy("Quiescence could not be proven: " + exception.GetType().Name + ".");
            }
        }

        private static ZentanorModuleActivity Busy(string detail)
        {
            // Builds the activity returned for every non-idle case, with both boolean arguments
            // true and the given reason text.
            return new ZentanorModuleActivity(true, true, detail);
        }

        /// <summary>
        /// Finds only non-public static fields on a type from this assembly; a public field of the
        /// same name is not found and throws MissingFieldException. The value itself may be null,
        /// which RequiredStaticField then rejects.
        /// </summary>
        private static object StaticField(string typeName, string fieldName)
        {
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(
                fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(typeName, fieldName);
            return field.GetValue(null);
        }

        private static object RequiredStaticField(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (value == null)
                throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable.");
            return value;
        }

        private static bool RequiredStaticBoolean(
            string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (!(value is bool))
            {
                throw new InvalidOperationException(
                    typeName + "." + fieldName + " is not Boolean.");
            }
            return (bool)value;
        }

        private static int RequiredCount(object value)
        {
            PropertyInfo count = value.GetType().GetProperty(
                "Count", BindingFlags.Instance | BindingFlags.Public |
                BindingFlags.NonPublic);
            if (count == null || count.PropertyType != typeof(int))
                throw new MissingMemberException(value.GetType().FullName, "Count");
            return (int)count.GetValue(value, null);
        }

        /// <summary>
        /// Reads a non-public instance field declared on the owner's runtime type itself, since
        /// this lookup does not return private fields of base classes. It counts the value through
        /// the non-generic ICollection interface, so a null value, or one that does not implement
        /// ICollection, throws instead of counting as zero.
        /// </summary>
        private static int RequiredCollectionCount(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            ICollection value = field.GetValue(owner) as ICollection;
            if (value == null)
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName + " is not a collection.");
            return value.Count;
        }

        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed"))
                return false;
            if (InstanceField(controller, "form") != null ||
                InstanceField(controller, "displayedRun") != null)
            {
                return true;
            }
            object requests = InstanceField(controller, "requests");
            if (requests == null)
                throw new InvalidOperationException("Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }

        private static object InstanceField(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null)
                throw new MissingFieldException(owner.GetType().FullName, fieldName);
            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(object owner, string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool))
            {
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName + " is not Boolean.");
            }
            return (bool)value;
        }

        /// <summary>
        /// Searches only the assembly holding this class, by full namespace-qualified name. GetType
        /// with false returns null for an unknown name, and that null becomes a TypeLoadException,
        /// so the catch in GetActivity reports busy.
        /// </summary>
        private static Type RequiredType(string typeName)
        {
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) throw new TypeLoadException(typeName);
            return type;
        }
    }

    /// <summary>
    /// Encodes the module state. Export and Import agree on a payload that holds nothing but a
    /// single schema byte.
    /// </summary>
    internal static class ZentanorToolStateCodec
    {
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 65536;

        public static byte[] Export()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // This byte is the whole payload, so Export always returns a one-byte array
                // holding 1.
                writer.Write((byte)1);
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static void Import(byte[] payload)
        {
            if (payload == null)
                throw new InvalidDataException("Module state payload is missing.");
            // An empty payload is accepted as no saved state and changes nothing; only a null
            // payload is an error.
            if (payload.Length == 0)
                return;

            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // Traced: {1} passes this check and the trailing-data check; {2} fails here; {1,
                // 0} fails the trailing-data check below.
                if (reader.ReadByte() != 1)
                    throw new InvalidDataException("Module state schema is unsupported.");
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Module state contains trailing data.");
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes)
                throw new InvalidDataException("Module state string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes)
                throw new InvalidDataException("Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
                throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteStrings(
            BinaryWriter writer, IList<string> values)
        {
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems)
                throw new InvalidDataException("Module state list is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++)
                WriteString(writer, values[index]);
        }

        private static List<string> ReadStrings(BinaryReader reader)
        {
            int count = ReadRange(
                reader, 0, MaximumItems, "string count");
            List<string> values = new List<string>(count);
            for (int index = 0; index < count; index++)
                values.Add(ReadString(reader));
            return values;
        }

        private static int ReadRange(
            BinaryReader reader, int minimum, int maximum, string field)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }

        private static double ReadFinite(
            BinaryReader reader, double minimum, double maximum, string field)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < minimum || value > maximum)
            {
                throw new InvalidDataException("Invalid " + field + ".");
            }
            return value;
        }
    }

    /// <summary>
    /// The host-facing adapter. The coordinator records ownership even across a failed start, and
    /// every stop path consults that ownership before cleaning up.
    /// </summary>
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1, IZentanorRibbonControlBindingV1
    {
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();
        private IZentanorModuleHostV1 host;

        /// <summary>
        /// A new descriptor is built on each read from the build constants and this assembly's full
        /// name, with the contract version fixed at 1.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = ZentanorModuleBuildInfo.ModuleId,
                    Release = ZentanorModuleBuildInfo.Release,
                    AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                    RuntimeFamily = ZentanorModuleBuildInfo.RuntimeFamily,
                    SurfaceSchemaSha256 = ZentanorModuleBuildInfo.SurfaceSchemaSha256,
                    ContractVersion = 1,
                    MinimumRevitYear = ZentanorModuleBuildInfo.RevitYear,
                    MaximumRevitYear = ZentanorModuleBuildInfo.RevitYear
                };
            }
        }

        /// <summary>
        /// One binding that maps CommandId to the command class by name. Each read returns a new
        /// array, so changing a returned array does not affect later reads.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new[]
                {
                    new ZentanorCommandBinding
                    {
                        CommandId = ZentanorModuleBuildInfo.CommandId,
                        EntryType = ZentanorModuleBuildInfo.EntryType
                    }
                };
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // A second Start after a successful one returns without touching host. After a start
            // whose cleanup failed, IsStarted is false, so the coordinator tries again.
            if (startCoordinator.IsStarted) return;

            // host is stored before starting so that Stop can fetch the service again even after a
            // failed start whose cleanup also failed.
            host = value;
            // The cast uses as, so a null result or an object of another type leaves application
            // null. StartTool then throws, which makes the coordinator run cleanup.
            var application = value.GetService(
                "revit.ui-controlled-application",
                1)
                as Autodesk.Revit.UI.UIControlledApplication;
            try
            {
                startCoordinator.Start(
                    () => StartTool(application),
                    () => StopTool(application),
                    null);
            }
            catch
            {
                // If cleanup after the failure succeeded, ownership is gone and the host is
                // released. If cleanup failed too, host is kept so a later Stop can retry it.
                if (!startCoordinator.HasOwnership) host = null;
                throw;
            }
        }

        private static void StartTool(
            Autodesk.Revit.UI.UIControlledApplication application)
        {
            if (application == null)
                throw new InvalidOperationException("The Revit startup service is unavailable.");
            SmartIsolateRibbonState.Start(application);
        }

        private static void StopTool(
            Autodesk.Revit.UI.UIControlledApplication application)
        {
            SmartIsolateRibbonState.Stop();
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // On Revit shutdown or activation-failure cleanup the stop cannot be refused, so readiness
            // is returned without checking activity.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
            {
                return ZentanorModuleStopDecision.Ready();
            }

            // Any other stop reason is refused while either flag of the current activity is set;
            // e.g. a registry holding one entry returns Busy with that activity's detail text.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            return activity.IsBusy || activity.HasPendingWork
                ? ZentanorModuleStopDecision.Busy(activity.Detail)
                : ZentanorModuleStopDecision.Ready();
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // These envelope values are exactly the ones ImportState accepts, so an exported state
            // imports back without error.
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = ZentanorModuleBuildInfo.ModuleId,
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorToolStateCodec.Export()
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // The module id is checked first, but only on a non-null state, so a null state falls
            // through to the missing-state error below.
            if (state != null &&
                state.ModuleId != ZentanorModuleBuildInfo.ModuleId)
            {
                throw new InvalidOperationException(
                    "The module state belongs to another tool.");
            }
            if (state == null || state.Payload == null)
                throw new InvalidOperationException("The module state is missing.");
            // ScopeKey may be null or empty. Any other scope key, schema version or scope is
            // rejected before the payload is read.
            if (state.SchemaVersion != 1 ||
                state.Scope != "process-session" ||
                !string.IsNullOrEmpty(state.ScopeKey))
            {
                throw new InvalidOperationException("The module state envelope is unsupported.");
            }
            // Payloads above 16777216 bytes (16 MiB) are rejected before decoding. An empty
            // payload passes here, and the codec then treats it as no state.
            if (state.Payload.Length > 16777216)
                throw new InvalidOperationException("The module state payload is too large.");
            ZentanorToolStateCodec.Import(state.Payload);
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // There is nothing to undo when the tool never started, or when a failed start was
            // already cleaned up.
            if (!startCoordinator.HasOwnership) return;

            // host can be null here, for example after a failed start, in which case application
            // stays null.
            var application = host == null ? null : host.GetService(
                "revit.ui-controlled-application",
                1)
                as Autodesk.Revit.UI.UIControlledApplication;
            // If cleanup throws, the coordinator keeps its flags and the exception leaves before
            // host is cleared, so Stop can be called again.
            startCoordinator.Stop(() => StopTool(application));
            // This line is reached only after cleanup returned and the coordinator cleared both
            // flags, so host is always released here.
            if (!startCoordinator.HasOwnership) host = null;
        }

        public void BindRibbonControl(string commandId, object control)
        {
            // Only the exact CommandId string is accepted.
            if (commandId != ZentanorModuleBuildInfo.CommandId)
                throw new InvalidOperationException(
                    "The ribbon binding belongs to another command.");
            var button = control as PushButton;
            // A null control is allowed and binds a null button; a non-null control that is not a
            // PushButton is refused.
            if (control != null && button == null)
                throw new InvalidOperationException(
                    "Smart Isolate requires a Revit push button binding.");
            SmartIsolateRibbonState.Bind(button, null, null);
        }
    }

    /// <summary>
    /// Tracks whether cleanup may still be owed. started means subscribe and afterSubscribe both
    /// finished. attempted means a start is under way, or a failed start's cleanup also failed.
    /// </summary>
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        /// <summary>
        /// True whenever cleanup may still be owed. Both this class's Stop and the module's Stop
        /// test it before doing anything.
        /// </summary>
        public bool HasOwnership { get { return attempted || started; } }
        public bool IsStarted { get { return started; } }

        public void Start(Action subscribe, Action cleanup, Action afterSubscribe)
        {
            if (subscribe == null) throw new ArgumentNullException("subscribe");
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            // Already started, so subscribe is not run a second time.
            if (started) return;

            // Set before subscribe so that, if subscribe throws and cleanup fails as well,
            // ownership stays on record.
            attempted = true;
            try
            {
                subscribe();
                // A failure in afterSubscribe is handled like one in subscribe: cleanup runs and
                // the exception is rethrown.
                if (afterSubscribe != null) afterSubscribe();
                started = true;
                attempted = false;
            }
            catch
            {
                try
                {
                    // Traced: if subscribe throws and cleanup returns, both flags end false and
                    // HasOwnership is false. If cleanup throws, attempted stays true and
                    // HasOwnership is true.
                    cleanup();
                    attempted = false;
                }
                catch
                {
                    attempted = true;
                }
                // Rethrows the original exception from subscribe or afterSubscribe; any cleanup
                // exception is dropped.
                throw;
            }
        }

        public void Stop(Action cleanup)
        {
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            // Does nothing when neither flag is set, e.g. on a second Stop in a row.
            if (!HasOwnership) return;
            // The flags are reset only after cleanup returns. If it throws, both stay as they
            // were, and a later Stop runs cleanup again.
            cleanup();
            started = false;
            attempted = false;
        }
    }
}
