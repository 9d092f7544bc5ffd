/*
 * Plugs the Auto Join tool into a module host through IZentanorModuleV1. The module describes
 * itself and its single command from the constants in ZentanorModuleBuildInfo, starts and stops
 * through ZentanorAdapterStartCoordinator, and answers stop requests from ZentanorToolQuiescence.
 * The remembered Auto Join settings live in the static
 * ZalnetraSessionSettings.LastAutoJoinOptions. ExportState turns them into a versioned binary
 * payload with ZentanorToolStateCodec, and ImportState checks the envelope and decodes it back.
 * Stop does nothing until Start has taken ownership.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Constants shared by the descriptor, the command binding and the state envelope.
    /// </summary>
    internal static class ZentanorModuleBuildInfo
    {
        /// <summary>
        /// ImportState requires exactly this value, so changing it makes previously exported state
        /// fail the ownership check.
        /// </summary>
        public const string ModuleId = "auto-join";
        public const string Release = "0.2.1";
        public const string RuntimeFamily = "netfx";
        public const string SurfaceSchemaSha256 = "72E3F009192B72426DFB8C297E4423D9D8B461920C54D2343020730BD1A14E2A";
        /// <summary>
        /// Serves as both the minimum and the maximum year in the descriptor, so the module
        /// declares support for this one Revit year only.
        /// </summary>
        public const int RevitYear = 2023;
        public const string CommandId = "auto-join";
        /// <summary>
        /// A fully qualified type name handed to the host as a string. Renaming or moving that
        /// class must be mirrored here by hand, because the compiler will not catch a mismatch.
        /// </summary>
        public const string EntryType = "Rocks.ArrayFamilyByPath.AutoJoinCommand";
    }

    /// <summary>
    /// Tracks whether setup has run and whether teardown is still owed. HasOwnership is true while
    /// a start is in progress, after a full start, or after a failed start whose cleanup also
    /// failed; in each of these cases Stop must still run cleanup.
    /// </summary>
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        public bool HasOwnership { get { return this.attempted || this.started; } }

        public bool IsStarted { get { return this.started; } }

        /// <summary>
        /// subscribe and cleanup are required, while afterSubscribe is optional and runs only after
        /// subscribe succeeds. Calling Start again after a successful start does nothing.
        /// </summary>
        public void Start(Action subscribe, Action cleanup, Action afterSubscribe)
        {
            if (subscribe == null) { throw new ArgumentNullException("subscribe"); }
            if (cleanup == null) { throw new ArgumentNullException("cleanup"); }
            if (this.started) { return; }
            // Set before subscribe runs, so ownership is already recorded if subscribe does part
            // of its work and then throws.
            this.attempted = true;
            try
            {
                subscribe();
                if (afterSubscribe != null) { afterSubscribe(); }
                // started is set only after both steps finish, so an exception from afterSubscribe
                // counts as a failed start.
                this.started = true;
                this.attempted = false;
            }
            catch
            {
                // Tries to undo a failed start. If cleanup succeeds, ownership is dropped; if
                // cleanup itself throws, attempted stays true so a later Stop retries it, and the
                // cleanup exception is discarded.
                try { cleanup(); this.attempted = false; }
                catch { this.attempted = true; }
                // Rethrows the original exception from subscribe or afterSubscribe, never one from
                // cleanup.
                throw;
            }
        }

        public void Stop(Action cleanup)
        {
            if (cleanup == null) { throw new ArgumentNullException("cleanup"); }
            // Returns early because there is nothing to undo when neither a start nor an
            // unfinished failed start is recorded.
            if (!this.HasOwnership) { return; }
            // If cleanup throws, the flags below are not reset, so ownership remains and a later
            // Stop can try again.
            cleanup();
            this.started = false;
            this.attempted = false;
        }
    }

    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        /// <summary>
        /// Holds the start and stop state for this instance. The host reference is kept only while
        /// the coordinator holds ownership.
        /// </summary>
        private readonly ZentanorAdapterStartCoordinator startCoordinator = new ZentanorAdapterStartCoordinator();
        private IZentanorModuleHostV1 host;

        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // A new descriptor is built on each read, and ContractVersion is fixed at 1.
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

        public ZentanorCommandBinding[] Commands
        {
            get
            {
                // Returns a fresh one-element array on each read, binding the single command id to
                // its entry type.
                return new ZentanorCommandBinding[] { new ZentanorCommandBinding
                {
                    CommandId = ZentanorModuleBuildInfo.CommandId,
                    EntryType = ZentanorModuleBuildInfo.EntryType
                } };
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) { throw new ArgumentNullException("value"); }
            // Returns early once a start has succeeded. The host is stored before startup so that
            // Stop can look the application up later.
            if (this.startCoordinator.IsStarted) { return; }
            this.host = value;
            // The as cast yields null when the service is missing or of another type, and that
            // value is passed on to both delegates.
            UIControlledApplication application = value.GetService("revit.ui-controlled-application", 1)
                as UIControlledApplication;
            try
            {
                // With afterSubscribe left null, a start consists only of StartTool, and StopTool
                // is the cleanup run if StartTool throws.
                this.startCoordinator.Start(
                    delegate { StartTool(application); },
                    delegate { StopTool(application); },
                    null);
            }
            catch
            {
                // Drops the host only when the coordinator no longer owns anything. If cleanup
                // also failed, the host is kept so a later Stop can fetch the application and
                // retry.
                if (!this.startCoordinator.HasOwnership) { this.host = null; }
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
            // Reads the same source that PrepareStop consults.
            return ZentanorToolQuiescence.GetActivity();
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) { throw new ArgumentNullException("context"); }
            // For an activation-failure cleanup or a shutdown, the module reports ready without
            // checking activity.
            if (context.Reason == ZentanorModuleStopReason.ActivationFailureCleanup
                || context.Reason == ZentanorModuleStopReason.RevitShutdown) { return ZentanorModuleStopDecision.Ready(); }
            // For any other reason, stopping is allowed only when the tool is neither busy nor
            // holding pending work. Otherwise the activity's detail text is returned with the Busy
            // decision.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            if (!activity.IsBusy && !activity.HasPendingWork) { return ZentanorModuleStopDecision.Ready(); }
            return ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // The module id, schema version, scope and empty scope key written here are exactly
            // the values ImportState accepts.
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
            // Checks run in this order: state for another module is rejected first, then a missing
            // state or payload, then an envelope whose version, scope or key differ from what
            // ExportState writes.
            if (state != null && state.ModuleId != ZentanorModuleBuildInfo.ModuleId)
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
            // 16777216 bytes is 16 × 1024 × 1024, a 16 MiB cap that is checked before decoding
            // begins.
            if (state.Payload.Length > 16777216) { throw new InvalidOperationException("The module state payload is too large."); }
            ZentanorToolStateCodec.Import(state.Payload);
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            if (!this.startCoordinator.HasOwnership) { return; }
            // Asks the host for the application again rather than reusing the one from Start.
            UIControlledApplication application = this.host == null
                ? null : this.host.GetService("revit.ui-controlled-application", 1)
                    as UIControlledApplication;
            this.startCoordinator.Stop(delegate { StopTool(application); });
            // The host is released only once the coordinator has actually given up ownership. If
            // StopTool throws, the line above throws too, and both the host and ownership stay in
            // place.
            if (!this.startCoordinator.HasOwnership) { this.host = null; }
        }
    }

    internal static class ZentanorToolQuiescence
    {
        public static ZentanorModuleActivity GetActivity()
        {
            try
            {
                return ZentanorModuleActivity.Idle;
            }
            catch (Exception exception) { return Busy("Quiescence could not be proven: " + exception.GetType().Name + "."); }
        }

        /// <summary>
        /// Sets both the busy flag and the pending flag, so PrepareStop answers Busy with this
        /// detail for a normal stop request.
        /// </summary>
        private static ZentanorModuleActivity Busy(string detail)
        {
            return new ZentanorModuleActivity(true, true, detail);
        }

        private static object StaticField(string typeName, string fieldName)
        {
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) { throw new MissingFieldException(typeName, fieldName); }
            return field.GetValue(null);
        }

        private static object RequiredStaticField(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (value == null) { throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable."); }
            return value;
        }

        private static bool RequiredStaticBoolean(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (!(value is bool)) { throw new InvalidOperationException(typeName + "." + fieldName + " is not Boolean."); }
            return (bool)value;
        }

        private static int RequiredCount(object value)
        {
            PropertyInfo count = value.GetType().GetProperty("Count", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (count == null || count.PropertyType != typeof(int))
            {
                throw new MissingMemberException(value.GetType().FullName, "Count");
            }
            return (int)count.GetValue(value, null);
        }

        private static int RequiredCollectionCount(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) { throw new MissingFieldException(owner.GetType().FullName, fieldName); }
            var collection = field.GetValue(owner) as System.Collections.ICollection;
            if (collection == null) { throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not a collection."); }
            return collection.Count;
        }

        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed")) { return false; }
            if (InstanceField(controller, "form") != null || InstanceField(controller, "displayedRun") != null) { return true; }
            object requests = InstanceField(controller, "requests");
            if (requests == null) { throw new InvalidOperationException("Model Check request queue is unavailable."); }
            return RequiredCount(requests) != 0;
        }

        private static object InstanceField(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) { throw new MissingFieldException(owner.GetType().FullName, fieldName); }
            return field.GetValue(owner);
        }

        private static bool RequiredInstanceBoolean(object owner, string fieldName)
        {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool)) { throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not Boolean."); }
            return (bool)value;
        }

        private static Type RequiredType(string typeName)
        {
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) { throw new TypeLoadException(typeName); }
            return type;
        }
    }

    /// <summary>
    /// Encodes the remembered Auto Join options in binary. The layout is: version byte 1, a bool
    /// saying whether options exist, operation and scope as Int32, two bools, the primary and
    /// secondary category lists, then the primary and secondary family-name lists. BinaryWriter and
    /// BinaryReader store little-endian integers and one byte per bool, so writer and reader must
    /// keep this exact field order.
    /// </summary>
    internal static class ZentanorToolStateCodec
    {
        /// <summary>
        /// These limits apply to both writing and reading: at most 4096 entries per list and at
        /// most 65536 UTF-8 bytes per string.
        /// </summary>
        private const int MaximumItems = 4096;
        private const int MaximumStringBytes = 65536;

        public static byte[] Export()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
            writer.Write((byte)1);
            // null means nothing has been remembered, and in that case the whole payload is two
            // bytes: 1, then 0.
            AutoJoinOptions remembered = ZalnetraSessionSettings.LastAutoJoinOptions;
            writer.Write(remembered != null);
            if (remembered != null)
            {
                writer.Write((int)remembered.Operation); writer.Write((int)remembered.Scope);
                writer.Write(remembered.CleanNonIntersectingJoinedPairs); writer.Write(remembered.ExcludeDesignOptions);
                WriteCategories(writer, remembered.PrimaryCategories); WriteCategories(writer, remembered.SecondaryCategories);
                WriteStrings(writer, remembered.PrimaryGenericModelFamilyNames); WriteStrings(writer, remembered.SecondaryGenericModelFamilyNames);
            }
            // Flush pushes anything the writer still holds into the stream before its bytes are
            // copied out.
            writer.Flush(); return stream.ToArray();
            }
        }

        public static void Import(byte[] payload)
        {
            if (payload == null) { throw new InvalidDataException("Module state payload is missing."); }
            // An empty payload leaves the current settings untouched. A payload whose flag is
            // false is different: it sets the settings to null.
            if (payload.Length == 0) { return; }
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != 1) { throw new InvalidDataException("Module state schema is unsupported."); }
                AutoJoinOptions remembered = null;
                if (reader.ReadBoolean())
                {
                    // Operation and scope must lie in 0 to 2, the values defined by
                    // AutoJoinOperation and AutoJoinScope; for example, an operation value of 3
                    // throws InvalidDataException.
                    AutoJoinOptions imported = new AutoJoinOptions
                    {
                        Operation = (AutoJoinOperation)ReadRange(reader, 0, 2, "join operation"),
                        Scope = (AutoJoinScope)ReadRange(reader, 0, 2, "join scope"),
                        CleanNonIntersectingJoinedPairs = reader.ReadBoolean(), ExcludeDesignOptions = reader.ReadBoolean()
                    };
                    // Empties whatever lists a new AutoJoinOptions starts with, so the result
                    // holds only the decoded entries.
                    imported.PrimaryCategories.Clear(); imported.SecondaryCategories.Clear();
                    imported.PrimaryGenericModelFamilyNames.Clear(); imported.SecondaryGenericModelFamilyNames.Clear();
                    imported.PrimaryCategories.AddRange(ReadCategories(reader)); imported.SecondaryCategories.AddRange(ReadCategories(reader));
                    imported.PrimaryGenericModelFamilyNames.AddRange(ReadStrings(reader)); imported.SecondaryGenericModelFamilyNames.AddRange(ReadStrings(reader));
                    remembered = imported;
                }
                // Any bytes left after the last field make the payload invalid, so a payload with
                // a different layout cannot be half accepted.
                if (stream.Position != stream.Length) { throw new InvalidDataException("Module state contains trailing data."); }
                // The settings change only here, after every field has been decoded, so a failed
                // import leaves the previous options in place.
                ZalnetraSessionSettings.LastAutoJoinOptions = remembered;
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // A null string is written as empty, so it reads back as an empty string rather than
            // null.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            // The limit counts UTF-8 bytes, not characters: 30000 characters of three bytes each
            // make 90000 bytes and are rejected. Export enforces the same limit Import checks, so
            // it fails instead of producing a payload Import would refuse.
            if (bytes.Length > MaximumStringBytes) { throw new InvalidDataException("Module state string is too long."); }
            // Writes a four-byte length followed by the bytes themselves; for "Wall" that is 4 + 4
            // = 8 bytes.
            writer.Write(bytes.Length); writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes) { throw new InvalidDataException("Module state string length is invalid."); }
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, which is
            // why the length is checked explicitly.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) { throw new EndOfStreamException(); }
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            // A null list is written with count 0 and reads back as an empty list.
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems) { throw new InvalidDataException("Module state list is too long."); }
            writer.Write(count);
            for (int index = 0; index < count; index++) { WriteString(writer, values[index]); }
        }

        private static List<string> ReadStrings(BinaryReader reader)
        {
            int count = ReadRange(reader, 0, MaximumItems, "string count");
            // count is already bounded to 4096, so a corrupt payload cannot request a huge list
            // capacity.
            List<string> values = new List<string>(count);
            for (int index = 0; index < count; index++) { values.Add(ReadString(reader)); }
            return values;
        }

        private static void WriteCategories(BinaryWriter writer, IList<AutoJoinCategorySelection> values)
        {
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems) { throw new InvalidDataException("Category state is too long."); }
            writer.Write(count);
            for (int index = 0; index < count; index++)
            {
                // A null entry stops the export, whereas Clone below simply skips null entries.
                if (values[index] == null) { throw new InvalidDataException("Category state contains null."); }
                // Each selection takes eight bytes: the category and the structural filter, each
                // as an Int32.
                writer.Write((int)values[index].BuiltInCategory); writer.Write((int)values[index].StructuralFilter);
            }
        }

        private static List<AutoJoinCategorySelection> ReadCategories(BinaryReader reader)
        {
            int count = ReadRange(reader, 0, MaximumItems, "category count");
            List<AutoJoinCategorySelection> values = new List<AutoJoinCategorySelection>(count);
            for (int index = 0; index < count; index++)
            {
                // The category value is cast without a range check; only the structural filter is
                // bounded, to 0 to 2.
                BuiltInCategory category = (BuiltInCategory)reader.ReadInt32();
                AutoJoinStructuralFilter filter = (AutoJoinStructuralFilter)ReadRange(reader, 0, 2, "structural filter");
                values.Add(new AutoJoinCategorySelection(category, filter));
            }
            return values;
        }

        private static int ReadRange(BinaryReader reader, int minimum, int maximum, string field)
        {
            // Rejects values outside the inclusive range; with minimum 0 and maximum 4096, both
            // 4097 and -1 throw.
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum) { throw new InvalidDataException("Invalid " + field + "."); }
            return value;
        }

        private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
            {
                throw new InvalidDataException("Invalid " + field + ".");
            }
            return value;
        }
    }
}

namespace Rocks.ArrayFamilyByPath
{
    internal static class ZalnetraSessionSettings
    {
        /// <summary>
        /// Holds the last Auto Join options for the whole process. This is the state that
        /// ExportState reads and ImportState replaces.
        /// </summary>
        public static AutoJoinOptions LastAutoJoinOptions { get; set; }

        /// <summary>
        /// Builds a copy that shares no lists or category selections with the source. A null input
        /// returns null, null lists become empty, and null category entries are dropped.
        /// </summary>
        public static AutoJoinOptions Clone(AutoJoinOptions options)
        {
            if (options == null) { return null; }
            AutoJoinOptions clone = new AutoJoinOptions
            {
                Operation = options.Operation,
                Scope = options.Scope,
                CleanNonIntersectingJoinedPairs = options.CleanNonIntersectingJoinedPairs,
                ExcludeDesignOptions = options.ExcludeDesignOptions
            };
            // Empties whatever lists a new AutoJoinOptions starts with, so the clone holds only
            // the source's entries.
            clone.PrimaryCategories.Clear();
            clone.SecondaryCategories.Clear();
            clone.PrimaryGenericModelFamilyNames.Clear();
            clone.SecondaryGenericModelFamilyNames.Clear();
            clone.PrimaryCategories.AddRange(CloneCategories(options.PrimaryCategories));
            clone.SecondaryCategories.AddRange(CloneCategories(options.SecondaryCategories));
            // Strings are immutable, so copying their references into the new lists is enough.
            clone.PrimaryGenericModelFamilyNames.AddRange(options.PrimaryGenericModelFamilyNames ?? new System.Collections.Generic.List<string>());
            clone.SecondaryGenericModelFamilyNames.AddRange(options.SecondaryGenericModelFamilyNames ?? new System.Collections.Generic.List<string>());
            return clone;
        }

        private static System.Collections.Generic.List<AutoJoinCategorySelection> CloneCategories(System.Collections.Generic.IList<AutoJoinCategorySelection> categories)
        {
            System.Collections.Generic.List<AutoJoinCategorySelection> output = new System.Collections.Generic.List<AutoJoinCategorySelection>();
            if (categories == null) { return output; }
            foreach (AutoJoinCategorySelection category in categories)
            {
                // Each selection is rebuilt, so later edits to the source's selections cannot
                // reach the clone.
                if (category != null) { output.Add(new AutoJoinCategorySelection(category.BuiltInCategory, category.StructuralFilter)); }
            }
            return output;
        }
    }
}
namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// The state codec writes these values as Int32 and accepts them back only in 0 to 2, so adding
    /// or renumbering a member must be matched by the ReadRange bounds in Import.
    /// </summary>
    internal enum AutoJoinOperation
    {
        Join = 0,
        Unjoin = 1,
        CureJoinedButNotIntersectingWarnings = 2
    }

    /// <summary>
    /// Shares the same 0 to 2 bound in Import as AutoJoinOperation.
    /// </summary>
    internal enum AutoJoinScope
    {
        ActiveView = 0,
        CurrentSelection = 1,
        EntireModel = 2
    }

    /// <summary>
    /// ReadCategories checks each selection's filter against this same 0 to 2 range.
    /// </summary>
    internal enum AutoJoinStructuralFilter
    {
        Any = 0,
        Structural = 1,
        Architectural = 2
    }
}
