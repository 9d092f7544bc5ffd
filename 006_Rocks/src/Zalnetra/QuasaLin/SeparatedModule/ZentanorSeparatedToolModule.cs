/*
 * Registers the array-family-by-path command with a module host. The module describes itself and
 * its single command, and starts and stops through a coordinator that remembers whether cleanup is
 * still owed. It also tells the host whether it may stop and moves the last array options in and
 * out as a binary payload. Start stores the host, and Stop asks it for the Revit UI application
 * again. ExportState and ImportState go through ZentanorToolStateCodec, which reads and writes
 * ZalnetraSessionSettings.LastArrayOptions, the state shared with the tool's code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// The same id, release, runtime, hash and year appear as literals in Descriptor, Commands and
    /// ExportState, so a change here must be copied there.
    /// </summary>
    internal static class ZentanorModuleBuildInfo
    {
        public const string ModuleId = "array-family-by-path";
        public const string Release = "0.2.0";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 = "BD1F5BC6EE5E8D90EDF937A35255F01FAA8D51757F8779A046F888F8AFF3160B";
        public const int RevitYear = 2023;
        public const string CommandId = "array-family-by-path";
        public const string EntryType = "Rocks.ArrayFamilyByPath.ArrayFamilyByPathCommand";
    }

    /// <summary>
    /// started is set once subscribe succeeds. attempted marks a start whose cleanup has not
    /// completed, so HasOwnership stays true after a half-failed start and a later Stop still runs
    /// cleanup.
    /// </summary>
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        public bool HasOwnership { get { return attempted || started; } }
        public bool IsStarted { get { return started; } }

        /// <summary>
        /// Does nothing after a successful start. attempted is raised before subscribe so any
        /// failure leaves a record. Example: subscribe throws and cleanup succeeds, so both flags
        /// end false and HasOwnership is false; if cleanup also throws, attempted stays true.
        /// Either way the first exception is rethrown, and a throw from afterSubscribe also
        /// triggers cleanup.
        /// </summary>
        public void Start(Action subscribe, Action cleanup, Action afterSubscribe)
        {
            if (subscribe == null) throw new ArgumentNullException("subscribe");
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (started) return;
            attempted = true;
            try
            {
                subscribe();
                if (afterSubscribe != null) afterSubscribe();
                started = true;
                attempted = false;
            }
            catch
            {
                try
                {
                    cleanup();
                    attempted = false;
                }
                catch
                {
                    // The cleanup exception is swallowed so the rethrow below reports the original
                    // failure.
                    attempted = true;
                }
                throw;
            }
        }

        /// <summary>
        /// Runs cleanup only when work is owed; if cleanup throws, the flags stay set, so Stop can
        /// be retried.
        /// </summary>
        public void Stop(Action cleanup)
        {
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (!HasOwnership) return;
            cleanup();
            started = false;
            attempted = false;
        }
    }

    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        private readonly ZentanorAdapterStartCoordinator startCoordinator = new ZentanorAdapterStartCoordinator();
        /// <summary>
        /// Kept while the coordinator holds ownership, so Stop can ask it for the Revit application
        /// again.
        /// </summary>
        private IZentanorModuleHostV1 host;

        /// <summary>
        /// Builds a new descriptor on each read. Minimum and maximum Revit year are equal, so
        /// exactly one year is declared.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "array-family-by-path",
                    Release = "0.2.0",
                    AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "BD1F5BC6EE5E8D90EDF937A35255F01FAA8D51757F8779A046F888F8AFF3160B",
                    ContractVersion = 1,
                    MinimumRevitYear = 2023,
                    MaximumRevitYear = 2023
                };
            }
        }

        /// <summary>
        /// Returns a fresh one-element array, binding the command id to the command class by its
        /// full type name.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new ZentanorCommandBinding[]
                {
                    new ZentanorCommandBinding
                    {
                        CommandId = "array-family-by-path",
                        EntryType = "Rocks.ArrayFamilyByPath.ArrayFamilyByPathCommand"
                    }
                };
            }
        }

        /// <summary>
        /// Returns early once started. host is stored before starting so later cleanup can reach
        /// it. The lookup uses as, so a missing or differently typed service yields a null
        /// application that is passed on.
        /// </summary>
        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (startCoordinator.IsStarted) return;
            host = value;
            UIControlledApplication application = value.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
            try
            {
                startCoordinator.Start(delegate { StartTool(application); }, delegate { StopTool(application); }, null);
            }
            catch
            {
                // Drops host only when the failed start was fully cleaned up; otherwise ownership
                // remains and host stays for Stop.
                if (!startCoordinator.HasOwnership) host = null;
                throw;
            }
        }

        private static void StartTool(UIControlledApplication application)
        {
        }

        private static void StopTool(UIControlledApplication application)
        {
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        /// <summary>
        /// When Revit shuts down or a failed activation is cleaned up, the module reports Ready even if busy.
        /// For other reasons it is Ready only when idle with no pending work, and otherwise returns
        /// Busy with the activity detail.
        /// </summary>
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown
                || context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup)
            {
                return ZentanorModuleStopDecision.Ready();
            }
            // Ready needs both flags clear; pending work alone, with IsBusy false, still yields
            // Busy.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            return !activity.IsBusy && !activity.HasPendingWork
                ? ZentanorModuleStopDecision.Ready()
                : ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        /// <summary>
        /// These envelope values are exactly what ImportState demands, so changing one side breaks
        /// importing exported state.
        /// </summary>
        public ZentanorModuleStateEnvelope ExportState()
        {
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = "array-family-by-path",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorToolStateCodec.Export()
            };
        }

        /// <summary>
        /// Checks run in this order: a foreign ModuleId is reported before a missing payload. The
        /// limit 16777216 is 16 × 1024 × 1024 bytes. An empty payload passes, and the codec then
        /// changes nothing.
        /// </summary>
        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            if (state != null && state.ModuleId != "array-family-by-path")
            {
                throw new InvalidOperationException("The module state belongs to another tool.");
            }
            if (state == null || state.Payload == null)
            {
                throw new InvalidOperationException("The module state is missing.");
            }
            if (state.SchemaVersion != 1 || state.Scope != "process-session" || !string.IsNullOrEmpty(state.ScopeKey))
            {
                throw new InvalidOperationException("The module state envelope is unsupported.");
            }
            if (state.Payload.Length > 16777216)
            {
                throw new InvalidOperationException("The module state payload is too large.");
            }
            ZentanorToolStateCodec.Import(state.Payload);
        }

        /// <summary>
        /// The application is fetched again from host, or is null once host is gone.
        /// </summary>
        public void Stop(ZentanorModuleStopContext context)
        {
            if (!startCoordinator.HasOwnership) return;
            UIControlledApplication application = host == null ? null : host.GetService("revit.ui-controlled-application", 1) as UIControlledApplication;
            startCoordinator.Stop(delegate { StopTool(application); });
            // Reached only if cleanup did not throw, so a failed cleanup leaves host set for a
            // retry.
            if (!startCoordinator.HasOwnership) host = null;
        }
    }

    internal static class ZentanorToolQuiescence
    {
        /// <summary>
        /// Any exception becomes a Busy result naming the exception type, so PrepareStop gets a
        /// decision rather than a throw.
        /// </summary>
        public static ZentanorModuleActivity GetActivity()
        {
            try
            {
                return ZentanorModuleActivity.Idle;
            }
            catch (Exception exception)
            {
                return Busy("Quiescence could not be proven: " + exception.GetType().Name + ".");
            }
        }

        private static ZentanorModuleActivity Busy(string detail)
        {
            return new ZentanorModuleActivity(true, true, detail);
        }

        /// <summary>
        /// Finds only non-public static fields, on a type from this assembly; a missing field
        /// throws MissingFieldException.
        /// </summary>
        private static object StaticField(string typeName, string fieldName)
        {
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(typeName, fieldName);
            return field.GetValue(null);
        }

        private static object RequiredStaticField(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (value == null) throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable.");
            return value;
        }

        private static bool RequiredStaticBoolean(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (!(value is bool)) throw new InvalidOperationException(typeName + "." + fieldName + " is not Boolean.");
            return (bool)value;
        }

        /// <summary>
        /// Reads a Count property, public or not, by reflection; it must exist and be typed int.
        /// </summary>
        private static int RequiredCount(object value)
        {
            PropertyInfo property = value.GetType().GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property == null || property.PropertyType != typeof(int)) throw new MissingMemberException(value.GetType().FullName, "Count");
            return (int)property.GetValue(value, null);
        }

        /// <summary>
        /// The field must hold a non-generic ICollection; a null value fails the as cast and
        /// throws.
        /// </summary>
        private static int RequiredCollectionCount(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
            System.Collections.ICollection collection = field.GetValue(owner) as System.Collections.ICollection;
            if (collection == null) throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not a collection.");
            return collection.Count;
        }

        /// <summary>
        /// A disposed controller owns no work; otherwise an open form or displayed run counts, then
        /// any queued request. A null queue throws rather than reading as empty.
        /// </summary>
        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed")) return false;
            if (InstanceField(controller, "form") != null || InstanceField(controller, "displayedRun") != null) return true;
            object requests = InstanceField(controller, "requests");
            if (requests == null) throw new InvalidOperationException("Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }

        /// <summary>
        /// These flags find private fields declared on the runtime type itself, not those of base
        /// classes, so a field moved to a base type throws here.
        /// </summary>
        private static object InstanceField(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(object owner, string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool)) throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not Boolean.");
            return (bool)value;
        }

        /// <summary>
        /// Searches only this class's assembly, then throws TypeLoadException itself when the name
        /// is absent.
        /// </summary>
        private static Type RequiredType(string typeName)
        {
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) throw new TypeLoadException(typeName);
            return type;
        }
    }

    /// <summary>
    /// Layout: one schema byte set to 1, a presence bool, then the option fields in fixed order.
    /// Export and Import must use the same order, so a new field goes at the same position in both.
    /// </summary>
    internal static class ZentanorToolStateCodec
    {
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 64 * 1024;

        public static byte[] Export()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)1);
                global::Rocks.ArrayFamilyByPath.ArrayOptions arrayOptions = global::Rocks.ArrayFamilyByPath.ZalnetraSessionSettings.LastArrayOptions;
                // With no options the payload is two bytes; with options it is 30: 1 + 1 + 4 + 4 +
                // 8 + 8 + 4 bools of one byte each.
                writer.Write(arrayOptions != null);
                if (arrayOptions != null)
                {
                    writer.Write((int)arrayOptions.Method);
                    writer.Write(arrayOptions.Count);
                    writer.Write(arrayOptions.DistanceMillimeters);
                    writer.Write(arrayOptions.RotationDegrees);
                    writer.Write(arrayOptions.RemoveFirst);
                    writer.Write(arrayOptions.RemoveLast);
                    writer.Write(arrayOptions.AlignToPath);
                    writer.Write(arrayOptions.CopyInstanceParameters);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// LastArrayOptions is replaced only after the whole payload is read and checked, so any
        /// throw leaves the previous options. Null throws; empty returns with no change; a false
        /// presence flag stores null. Reading past the end throws EndOfStreamException.
        /// </summary>
        public static void Import(byte[] payload)
        {
            if (payload == null) throw new InvalidDataException("Module state payload is missing.");
            if (payload.Length == 0) return;
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != 1) throw new InvalidDataException("Module state schema is unsupported.");
                global::Rocks.ArrayFamilyByPath.ArrayOptions arrayOptions = null;
                if (reader.ReadBoolean())
                {
                    // Inclusive ranges: method 0 to 1, count 1 to 10000, distance 0 to 1000000,
                    // rotation -360 to 360; anything else throws.
                    int method = ReadRange(reader, 0, 1, "array method");
                    int count = ReadRange(reader, 1, 10000, "array count");
                    double distance = ReadFinite(reader, 0, 1000000, "array distance");
                    double rotation = ReadFinite(reader, -360, 360, "array rotation");
                    arrayOptions = new global::Rocks.ArrayFamilyByPath.ArrayOptions
                    {
                        // Initializer members run in textual order, so the four ReadBoolean calls
                        // consume bytes in Export's order.
                        Method = (global::Rocks.ArrayFamilyByPath.ArrayMethod)method,
                        Count = count,
                        DistanceMillimeters = distance,
                        RotationDegrees = rotation,
                        RemoveFirst = reader.ReadBoolean(),
                        RemoveLast = reader.ReadBoolean(),
                        AlignToPath = reader.ReadBoolean(),
                        CopyInstanceParameters = reader.ReadBoolean()
                    };
                }
                // Extra bytes after the last field are refused rather than ignored.
                if (stream.Position != stream.Length) throw new InvalidDataException("Module state contains trailing data.");
                global::Rocks.ArrayFamilyByPath.ZalnetraSessionSettings.LastArrayOptions = arrayOptions;
            }
        }

        /// <summary>
        /// Null is written as empty, as an int32 byte length followed by UTF-8 bytes, limited to
        /// 65536 bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes) throw new InvalidDataException("Module state string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// ReadBytes returns fewer bytes at end of stream instead of throwing, so the count is
        /// compared.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes) throw new InvalidDataException("Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// A null list is written as count 0 and reads back as an empty list.
        /// </summary>
        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems) throw new InvalidDataException("Module state list is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++) WriteString(writer, values[index]);
        }

        /// <summary>
        /// The count is range-checked before the list is allocated.
        /// </summary>
        private static List<string> ReadStrings(BinaryReader reader)
        {
            int count = ReadRange(reader, 0, MaximumItems, "string count");
            List<string> values = new List<string>(count);
            for (int index = 0; index < count; index++) values.Add(ReadString(reader));
            return values;
        }

        private static int ReadRange(BinaryReader reader, int minimum, int maximum, string field)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum) throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }

        /// <summary>
        /// The NaN test is needed because NaN fails both comparisons and would otherwise pass.
        /// </summary>
        private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum) throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }
}
