/*
 * Plugs a filter-selection tool into a module host: the module class answers descriptor, command,
 * activity, stop and state calls, and hands start and stop bookkeeping to a coordinator that
 * remembers whether cleanup is still owed after a failed start. Imported state is checked and
 * fully parsed up front, then kept as a private copy. That copy is written into the tool's session
 * memory only inside the next start that actually runs. Busy checks and state export and restore
 * reach the tool's private static and instance fields by reflection, so a renamed or retyped field
 * makes them throw, and the activity probe turns that into Busy. The state format is a versioned
 * binary stream with caps on counts, string lengths, nesting depth and total size, and its reader
 * rejects duplicates, unknown tags and trailing bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.UI;
using ZENTANOR.FilterSelectionPlus.Commands;
using ZENTANOR.FilterSelectionPlus.Core;
using ZENTANOR.FilterSelectionPlus.Revit;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        /// <summary>
        /// Set by Start and kept while the coordinator holds ownership, so Stop can look the Revit
        /// application up again; cleared once nothing is owed.
        /// </summary>
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Validated copy from ImportState, applied inside the next start's subscribe step and
        /// cleared only after that start succeeds.
        /// </summary>
        private byte[] pendingFilterState;
        private readonly ZentanorAdapterStartCoordinator startCoordinator = new ZentanorAdapterStartCoordinator();

        /// <summary>
        /// Each read builds a new descriptor, so a caller that changes the returned object does not
        /// affect later reads.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "filter-selection-plus",
                    Release = "0.20.65",
                    AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                    RuntimeFamily = "net8",
                    SurfaceSchemaSha256 = "25BFBA7EA1C731CA4312F647D4F939FFAF6E1120367ED83E2935872FCC56E826",
                    ContractVersion = 1,
                    MinimumRevitYear = 2025,
                    MaximumRevitYear = 2025
                };
            }
        }

        /// <summary>
        /// One binding maps the command id to the command class's namespace-qualified name, not its
        /// assembly-qualified name.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new[]
                {
                    new ZentanorCommandBinding
                    {
                        CommandId = "filter-selection-plus",
                        EntryType = typeof(FilterSelectionPlusCommand).FullName
                    }
                };
            }
        }

        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // Only a completed start short-circuits; a coordinator left owing cleanup after a
            // failed start is not started, so a later call runs the whole startup again.
            if (startCoordinator.IsStarted) return;

            // Stored before starting so that, if startup and its cleanup both fail, Stop still has
            // the host to work with.
            host = value;
            // The "as" cast leaves application null when the service object is not a
            // UIControlledApplication; StartTool and StopTool receive it without a check.
            UIControlledApplication application = value.GetService(
                "revit.ui-controlled-application",
                1) as UIControlledApplication;

            try
            {
                // Pending state is applied inside the subscribe step, so a failure while applying
                // it is treated like a failed start and StopTool runs as cleanup.
                startCoordinator.Start(
                    delegate
                    {
                        StartTool(application);
                        if (pendingFilterState != null)
                        {
                            ZentanorFilterMemoryStateAdapter.Apply(pendingFilterState);
                        }
                    },
                    delegate { StopTool(application); },
                    null);
                // Skipped when Start throws, so imported state survives a failed start and is
                // applied on the next attempt.
                pendingFilterState = null;
            }
            catch
            {
                // Ownership here means the coordinator's cleanup itself threw, so the host is kept
                // for a later Stop to retry; otherwise the module returns to its unstarted state.
                if (!startCoordinator.HasOwnership)
                {
                    host = null;
                }
                throw;
            }
        }

        private static void StartTool(UIControlledApplication application)
        {
        }

        /// <summary>
        /// Serves as cleanup both for a failed start and for Stop; it closes the tool's session.
        /// </summary>
        private static void StopTool(UIControlledApplication application)
        {
            FilterSelectionPlusSession.Close();
        }

        public ZentanorModuleActivity GetActivity()
        {
            return ZentanorToolQuiescence.GetActivity();
        }

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Upgrade and Revit shutdown stop without waiting for the tool to become idle; other reasons
            // report Busy while a window or request is open.
            if (context.Reason == ZentanorModuleStopReason.Upgrade ||
                context.Reason == ZentanorModuleStopReason.RevitShutdown)
            {
                return ZentanorModuleStopDecision.Ready();
            }

            // For other stop reasons the live probe decides; a probe that fails also returns Busy,
            // because the quiescence helper sets both flags on error.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            return activity.IsBusy || activity.HasPendingWork
                ? ZentanorModuleStopDecision.Busy(activity.Detail)
                : ZentanorModuleStopDecision.Ready();
        }

        public ZentanorModuleStateEnvelope ExportState()
        {
            // The payload is read live from the session memory, so export throws if that memory
            // cannot be reached by reflection; the empty ScopeKey matches what ImportState
            // demands.
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = "filter-selection-plus",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorFilterMemoryStateAdapter.Export()
            };
        }

        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            // The tool-id check comes first, so a foreign envelope reports the wrong tool even
            // when its payload is missing.
            if (state != null && state.ModuleId != "filter-selection-plus")
                throw new InvalidOperationException("The module state belongs to another tool.");
            if (state == null || state.Payload == null) throw new InvalidOperationException("The module state is missing.");
            if (state.SchemaVersion != 1 || state.Scope != "process-session" ||
                !string.IsNullOrEmpty(state.ScopeKey))
            {
                throw new InvalidOperationException("The module state envelope is unsupported.");
            }
            if (state.Payload.Length > ZentanorFilterMemoryStateAdapter.MaximumStateBytes)
                throw new InvalidOperationException("The module state payload is too large.");
            // A full parse, the same one Apply performs, so a payload accepted here will parse
            // again during Start.
            ZentanorFilterMemoryStateAdapter.Validate(state.Payload);
            // The clone keeps later changes to the caller's array out of the pending state. When
            // the module is already started, the copy waits until a stop and a new start.
            pendingFilterState = (byte[])state.Payload.Clone();
        }

        public void Stop(ZentanorModuleStopContext context)
        {
            // With nothing owed, Stop does nothing, so repeated stops or a stop before any start
            // have no effect.
            if (!startCoordinator.HasOwnership) return;

            UIControlledApplication application = host == null
                ? null
                : host.GetService(
                    "revit.ui-controlled-application",
                    1) as UIControlledApplication;
            // If cleanup throws, the exception skips the next line and the coordinator flags stay
            // set, so the host is kept and a later Stop retries cleanup.
            startCoordinator.Stop(delegate { StopTool(application); });
            if (!startCoordinator.HasOwnership) host = null;
        }
    }

    /// <summary>
    /// Tracks two flags: attempted is true while a start is running or after its cleanup failed,
    /// and started is true after a clean start. HasOwnership is true when either is set and means
    /// cleanup is owed. For example, if subscribe throws and cleanup throws too, attempted stays
    /// true and started stays false, so IsStarted is false but HasOwnership is true.
    /// </summary>
    internal sealed class ZentanorAdapterStartCoordinator
    {
        private bool attempted;
        private bool started;

        public bool HasOwnership
        {
            get { return attempted || started; }
        }

        public bool IsStarted
        {
            get { return started; }
        }

        /// <summary>
        /// Runs subscribe, then the optional afterSubscribe, and marks the coordinator started only
        /// if both return; a repeat call after success returns at once.
        /// </summary>
        public void Start(Action subscribe, Action cleanup, Action afterSubscribe)
        {
            if (subscribe == null) throw new ArgumentNullException("subscribe");
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (started) return;
            // Set before subscribe, so an exception thrown partway through still leaves a record
            // that cleanup may be owed.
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
                    // Cleanup succeeded, so nothing is owed and HasOwnership becomes false.
                    attempted = false;
                }
                catch
                {
                    // Cleanup failed; its exception is swallowed and attempted stays true so Stop
                    // will retry.
                    attempted = true;
                }
                // Rethrows the original exception from subscribe or afterSubscribe, not the
                // cleanup's.
                throw;
            }
        }

        public void Stop(Action cleanup)
        {
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (!HasOwnership) return;
            // Flags are reset only after cleanup returns; if it throws, ownership stays so the
            // caller can call Stop again.
            cleanup();
            started = false;
            attempted = false;
        }
    }

    /// <summary>
    /// Encodes a one-byte format: Export writes only the version byte 1, and Import accepts an
    /// empty payload or exactly that byte. The private helpers define capped, length-prefixed
    /// string and list encodings with range-checked integers and finite doubles.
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
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static void Import(byte[] payload)
        {
            if (payload == null) throw new InvalidDataException("Module state payload is missing.");
            // An empty payload is accepted as no state, which avoids the end-of-stream error
            // ReadByte would raise.
            if (payload.Length == 0) return;
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != 1) throw new InvalidDataException("Module state schema is unsupported.");
                // Any byte after the version is rejected; for example, the payload {1} passes, {1,
                // 0} fails here and {2} fails on the line above.
                if (stream.Position != stream.Length) throw new InvalidDataException("Module state contains trailing data.");
            }
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // Null is written as an empty string; the 64 KiB cap applies to the UTF-8 byte count,
            // not to characters.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes) throw new InvalidDataException("Module state string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            // The length is checked before allocating, so a corrupt prefix cannot request a huge
            // buffer.
            if (count < 0 || count > MaximumStringBytes) throw new InvalidDataException("Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(count);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a
            // short read is turned into an end-of-stream error here.
            if (bytes.Length != count) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            // A null list is written as count 0, so it reads back as an empty list.
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems) throw new InvalidDataException("Module state list is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++) WriteString(writer, values[index]);
        }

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

        private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field)
        {
            double value = reader.ReadDouble();
            // NaN fails every comparison, so it is rejected explicitly along with both infinities
            // before the range test.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }

    /// <summary>
    /// Decides whether the tool can be stopped by reading its private session fields through
    /// reflection. Any failure to read them is reported as busy, never as idle.
    /// </summary>
    internal static class ZentanorToolQuiescence
    {
        public static ZentanorModuleActivity GetActivity()
        {
            try
            {
                // A non-null window field or external-event handler field on the session type
                // means work is in progress.
                if (StaticField("ZENTANOR.FilterSelectionPlus.Revit.FilterSelectionPlusSession", "form") != null ||
                    StaticField("ZENTANOR.FilterSelectionPlus.Revit.FilterSelectionPlusSession", "handler") != null)
                {
                    return Busy("Filter Selection+ has an open window or external-event request.");
                }
                return ZentanorModuleActivity.Idle;
            }
            catch (Exception exception)
            {
                // A missing type or field, or any other reflection error, yields Busy with only
                // the exception type name as detail.
                return Busy("Quiescence could not be proven: " + exception.GetType().Name + ".");
            }
        }

        private static ZentanorModuleActivity Busy(string detail)
        {
            // Sets both Boolean flags, so PrepareStop's IsBusy-or-HasPendingWork test is met
            // whichever one it reads.
            return new ZentanorModuleActivity(true, true, detail);
        }

        private static object StaticField(string typeName, string fieldName)
        {
            // Only non-public static fields are found; a public field with the same name raises
            // MissingFieldException.
            FieldInfo field = RequiredType(typeName).GetField(fieldName, BindingFlags.Static | BindingFlags.NonPublic);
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

        private static int RequiredCount(object value)
        {
            // Accepts a public or non-public instance Count property, but only one typed exactly
            // as int.
            PropertyInfo countProperty = value.GetType().GetProperty(
                "Count",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (countProperty == null || countProperty.PropertyType != typeof(int))
            {
                throw new MissingMemberException(value.GetType().FullName, "Count");
            }
            return (int)countProperty.GetValue(value, null);
        }

        private static int RequiredCollectionCount(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(
                fieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
            // The field must hold a non-generic ICollection; a null value or another type throws
            // rather than counting as zero.
            ICollection items = field.GetValue(owner) as ICollection;
            if (items == null) throw new InvalidOperationException(owner.GetType().FullName + "." + fieldName + " is not a collection.");
            return items.Count;
        }

        /// <summary>
        /// A disposed controller owns no work even if it still holds a form. Otherwise an open form
        /// or displayed run, or a non-empty request queue, counts as work; a null queue throws.
        /// </summary>
        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed")) return false;
            if (InstanceField(controller, "form") != null || InstanceField(controller, "displayedRun") != null)
                return true;
            object requests = InstanceField(controller, "requests");
            if (requests == null) throw new InvalidOperationException("Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }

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

        private static Type RequiredType(string typeName)
        {
            // Only the assembly that contains this class is searched, so a type defined elsewhere
            // raises TypeLoadException, which GetActivity turns into Busy.
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) throw new TypeLoadException(typeName);
            return type;
        }
    }

    /// <summary>
    /// Copies the tool's per-document filter memory to and from a binary payload: the magic text, a
    /// document count, then for each document its key, its sorted element ids and its editor state
    /// as a tagged tree of groups and conditions. Write-side limit breaches throw
    /// InvalidOperationException, and read-side ones throw InvalidDataException.
    /// </summary>
    internal static class ZentanorFilterMemoryStateAdapter
    {
        /// <summary>
        /// Written with BinaryWriter.Write(string), so a length prefix comes before the UTF-8 text
        /// and the reader must use ReadString to match.
        /// </summary>
        private const string Magic = "ZENTANOR-FILTER-MEMORY-1";
        /// <summary>
        /// 16 MiB (16,777,216 bytes), checked on the finished export stream and on any payload
        /// before parsing.
        /// </summary>
        public const int MaximumStateBytes = 16 * 1024 * 1024;
        private const int MaximumDocuments = 128;
        private const int MaximumElements = 200000;
        private const int MaximumNodes = 16384;
        /// <summary>
        /// Depth starts at 0 for a top-level group, so nesting down to depth 16, which is 17
        /// levels, is allowed.
        /// </summary>
        private const int MaximumDepth = 16;

        public static byte[] Export()
        {
            // This is the live dictionary from the tool's session memory, reached by reflection.
            IDictionary documents = RequiredDocuments();
            if (documents.Count > MaximumDocuments) throw new InvalidOperationException("Filter memory contains too many documents.");
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(documents.Count);
                foreach (DictionaryEntry entry in documents)
                {
                    WriteString(writer, entry.Key as string, 512);
                    object value = entry.Value;
                    // A captured value whose fields are null or of another type fails the "as"
                    // casts and is rejected just below.
                    HashSet<string> elements = RequiredField(value, "Elements") as HashSet<string>;
                    FilterEditorState state = RequiredField(value, "State") as FilterEditorState;
                    if (elements == null || state == null || elements.Count > MaximumElements)
                        throw new InvalidOperationException("Filter memory capture is invalid.");
                    // Ordinal sorting makes the output the same for the same set, whatever the
                    // HashSet's iteration order.
                    List<string> sortedElements = new List<string>(elements);
                    sortedElements.Sort(StringComparer.Ordinal);
                    writer.Write(sortedElements.Count);
                    foreach (string element in sortedElements) WriteString(writer, element, 1024);
                    WriteState(writer, state);
                }
                writer.Flush();
                // The size is checked only after the whole stream has been written, so an
                // oversized export builds it in memory and then throws.
                if (stream.Length > MaximumStateBytes)
                    throw new InvalidOperationException("Filter memory state is too large.");
                return stream.ToArray();
            }
        }

        public static void Validate(byte[] payload)
        {
            // Parses and discards the result, so ImportState applies exactly the checks that Apply
            // will repeat.
            Read(payload);
        }

        public static void Apply(byte[] payload)
        {
            // Parsing happens before anything is touched, so a bad payload leaves the live memory
            // unchanged.
            List<Capture> captures = Read(payload);
            IDictionary target = RequiredDocuments();
            // The saved-entry type is private and nested, so it is found by name and must allow
            // field assignment by reflection.
            Type captureType = typeof(FilterSessionMemory).GetNestedType(
                "SavedCapture",
                BindingFlags.NonPublic);
            if (captureType == null) throw new TypeLoadException("FilterSessionMemory.SavedCapture");
            FieldInfo elements = RequiredFieldInfo(captureType, "Elements");
            FieldInfo state = RequiredFieldInfo(captureType, "State");
            // All entries are built before the clear, so a reflection failure while building them
            // leaves the existing memory intact.
            List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>(captures.Count);
            foreach (Capture capture in captures)
            {
                // The true argument allows a non-public parameterless constructor.
                object saved = Activator.CreateInstance(captureType, true);
                elements.SetValue(saved, capture.Elements);
                state.SetValue(saved, capture.State);
                entries.Add(new KeyValuePair<string, object>(capture.DocumentKey, saved));
            }
            // The replace is all-or-nothing with respect to parsing, and Read has already rejected
            // keys that are equal under ordinal comparison.
            target.Clear();
            foreach (KeyValuePair<string, object> entry in entries) target.Add(entry.Key, entry.Value);
        }

        private static List<Capture> Read(byte[] payload)
        {
            if (payload == null || payload.Length > MaximumStateBytes)
                throw new InvalidDataException("Filter memory state is invalid.");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadString() != Magic)
                    throw new InvalidDataException("Filter memory state version is unsupported.");
                // Each count is range-checked before it sizes a list or drives a loop, so a
                // corrupt count cannot force a huge allocation.
                int count = ReadCount(reader, MaximumDocuments);
                List<Capture> captures = new List<Capture>(count);
                HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
                for (int index = 0; index < count; index++)
                {
                    string key = ReadString(reader, 512);
                    // Keys must be non-empty and unique under ordinal comparison; for example, a
                    // second "A" fails, while "a" after "A" is accepted.
                    if (key.Length == 0 || !keys.Add(key))
                        throw new InvalidDataException("Filter memory document key is invalid.");
                    int elementCount = ReadCount(reader, MaximumElements);
                    HashSet<string> elements = new HashSet<string>(StringComparer.Ordinal);
                    for (int elementIndex = 0; elementIndex < elementCount; elementIndex++)
                    {
                        string element = ReadString(reader, 1024);
                        if (element.Length == 0 || !elements.Add(element))
                            throw new InvalidDataException("Filter memory element identity is invalid.");
                    }
                    captures.Add(new Capture { DocumentKey = key, Elements = elements, State = ReadState(reader) });
                }
                // Bytes left after the last document mean a malformed payload, so they are
                // rejected rather than ignored.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Filter memory state has trailing data.");
                return captures;
            }
        }

        private static void WriteState(BinaryWriter writer, FilterEditorState state)
        {
            writer.Write((int)state.ParameterScope);
            writer.Write(state.AvailableToSome);
            // A single counter is shared by the global group and every branch, so the 16384-node
            // cap covers the whole state. For example, 10000 global nodes leave 6384 for the
            // branches.
            int nodes = 0;
            WriteGroup(writer, state.GlobalConditions, 0, ref nodes);
            if (state.CategoryBranches.Count > 256) throw new InvalidOperationException("Filter memory contains too many category branches.");
            // Branch keys are written in ascending order, so the output does not depend on
            // dictionary order.
            List<long> keys = new List<long>(state.CategoryBranches.Keys);
            keys.Sort();
            writer.Write(keys.Count);
            foreach (long key in keys)
            {
                writer.Write(key);
                WriteGroup(writer, state.CategoryBranches[key], 0, ref nodes);
            }
        }

        private static FilterEditorState ReadState(BinaryReader reader)
        {
            FilterEditorState state = new FilterEditorState();
            // Every enum is range-checked and must be a defined member; the ranges here and in
            // ReadCondition must match the enums' values.
            state.ParameterScope = ReadEnum<ParameterScope>(reader, 0, 1);
            state.AvailableToSome = reader.ReadBoolean();
            int nodes = 0;
            FilterGroup global = ReadGroup(reader, 0, ref nodes);
            // The parsed group's logic and children are moved into the GlobalConditions object the
            // new state already holds rather than replacing that object.
            state.GlobalConditions.Logic = global.Logic;
            foreach (FilterNode child in global.Children) state.GlobalConditions.Children.Add(child);
            int branchCount = ReadCount(reader, 256);
            for (int index = 0; index < branchCount; index++)
            {
                long key = reader.ReadInt64();
                // A repeated category key makes the payload invalid instead of overwriting an
                // earlier branch.
                if (state.CategoryBranches.ContainsKey(key)) throw new InvalidDataException("Duplicate filter category branch.");
                state.CategoryBranches.Add(key, ReadGroup(reader, 0, ref nodes));
            }
            return state;
        }

        private static void WriteGroup(BinaryWriter writer, FilterGroup group, int depth, ref int nodes)
        {
            // The checks mirror ReadGroup's limits, so any state that exports can also be read
            // back within the same depth and node limits.
            if (group == null || depth > MaximumDepth || group.Children.Count > MaximumNodes)
                throw new InvalidOperationException("Filter group is invalid.");
            writer.Write((int)group.Logic);
            writer.Write(group.Children.Count);
            foreach (FilterNode node in group.Children)
            {
                // Every child counts as a node, groups included, and the counter is incremented
                // before the child is written.
                if (++nodes > MaximumNodes) throw new InvalidOperationException("Filter state contains too many nodes.");
                FilterGroup child = node as FilterGroup;
                if (child != null)
                {
                    // Tag 1 marks a nested group and tag 2 a condition; ReadGroup rejects any
                    // other tag.
                    writer.Write((byte)1);
                    WriteGroup(writer, child, depth + 1, ref nodes);
                    continue;
                }
                FilterCondition condition = node as FilterCondition;
                if (condition == null) throw new InvalidOperationException("Filter node type is unsupported.");
                writer.Write((byte)2);
                WriteCondition(writer, condition);
            }
        }

        private static FilterGroup ReadGroup(BinaryReader reader, int depth, ref int nodes)
        {
            // The depth check comes before reading, so a payload nested at depth 17 fails before
            // its group is allocated.
            if (depth > MaximumDepth) throw new InvalidDataException("Filter group nesting is too deep.");
            FilterGroup group = new FilterGroup();
            group.Logic = ReadEnum<FilterLogic>(reader, 0, 1);
            int count = ReadCount(reader, MaximumNodes);
            for (int index = 0; index < count; index++)
            {
                if (++nodes > MaximumNodes) throw new InvalidDataException("Filter state contains too many nodes.");
                byte tag = reader.ReadByte();
                if (tag == 1) group.Children.Add(ReadGroup(reader, depth + 1, ref nodes));
                else if (tag == 2) group.Children.Add(ReadCondition(reader));
                else throw new InvalidDataException("Filter node type is unsupported.");
            }
            return group;
        }

        /// <summary>
        /// Fields are written in exactly the order ReadCondition reads them; adding or moving a
        /// field changes the format for both directions.
        /// </summary>
        private static void WriteCondition(BinaryWriter writer, FilterCondition value)
        {
            writer.Write((int)value.FieldKind);
            WriteString(writer, value.ParameterKey, 512);
            writer.Write((int)value.ParameterScope);
            WriteString(writer, value.DataTypeToken, 512);
            writer.Write(value.CategoryId);
            WriteString(writer, value.FieldLabel, 512);
            writer.Write((int)value.ValueKind);
            writer.Write((int)value.Operator);
            // String limits count characters, and they match the ones ReadCondition enforces field
            // by field.
            WriteString(writer, value.TextOperand, 4096);
            WriteString(writer, value.ReferenceOperand, 1024);
            WriteString(writer, value.DisplayOperand, 1024);
            WriteString(writer, value.SecondDisplayOperand, 1024);
            writer.Write(value.NumberOperand);
            writer.Write(value.SecondNumberOperand);
            writer.Write(value.IntegerOperand);
            writer.Write(value.NumericToleranceInternal);
            writer.Write(value.Locked);
        }

        private static FilterCondition ReadCondition(BinaryReader reader)
        {
            FilterCondition value = new FilterCondition();
            value.FieldKind = ReadEnum<FilterFieldKind>(reader, 0, 1);
            value.ParameterKey = ReadString(reader, 512);
            value.ParameterScope = ReadEnum<ParameterScope>(reader, 0, 1);
            value.DataTypeToken = ReadString(reader, 512);
            value.CategoryId = reader.ReadInt64();
            value.FieldLabel = ReadString(reader, 512);
            value.ValueKind = ReadEnum<FilterValueKind>(reader, 0, 4);
            value.Operator = ReadEnum<FilterOperator>(reader, 0, 14);
            value.TextOperand = ReadString(reader, 4096);
            value.ReferenceOperand = ReadString(reader, 1024);
            value.DisplayOperand = ReadString(reader, 1024);
            value.SecondDisplayOperand = ReadString(reader, 1024);
            value.NumberOperand = reader.ReadDouble();
            value.SecondNumberOperand = reader.ReadDouble();
            value.IntegerOperand = reader.ReadInt32();
            value.NumericToleranceInternal = reader.ReadDouble();
            value.Locked = reader.ReadBoolean();
            // Non-finite doubles are rejected after the whole record is read; finite values have
            // no further range check, and CategoryId is not checked.
            if (double.IsNaN(value.NumberOperand) || double.IsInfinity(value.NumberOperand) ||
                double.IsNaN(value.SecondNumberOperand) || double.IsInfinity(value.SecondNumberOperand) ||
                double.IsNaN(value.NumericToleranceInternal) || double.IsInfinity(value.NumericToleranceInternal))
                throw new InvalidDataException("Filter numeric state is invalid.");
            return value;
        }

        private static IDictionary RequiredDocuments()
        {
            // A missing static field and a null memory object both surface as
            // MissingFieldException.
            FieldInfo memoryField = typeof(FilterSelectionPlusSession).GetField("memory", BindingFlags.Static | BindingFlags.NonPublic);
            object memory = memoryField == null ? null : memoryField.GetValue(null);
            if (memory == null) throw new MissingFieldException("FilterSelectionPlusSession", "memory");
            FieldInfo field = typeof(FilterSessionMemory).GetField("documents", BindingFlags.Instance | BindingFlags.NonPublic);
            // The field must exist and hold a non-generic IDictionary, otherwise it is reported as
            // missing.
            IDictionary documents = field == null ? null : field.GetValue(memory) as IDictionary;
            if (documents == null) throw new MissingFieldException("FilterSessionMemory", "documents");
            return documents;
        }

        private static object RequiredField(object owner, string name)
        {
            return RequiredFieldInfo(owner.GetType(), name).GetValue(owner);
        }

        private static FieldInfo RequiredFieldInfo(Type type, string name)
        {
            // Public and non-public instance fields are both found, but inherited private fields
            // are not.
            FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        private static int ReadCount(BinaryReader reader, int maximum)
        {
            int value = reader.ReadInt32();
            // Negative counts are rejected along with counts above the limit.
            if (value < 0 || value > maximum) throw new InvalidDataException("Collection count is invalid.");
            return value;
        }

        private static T ReadEnum<T>(BinaryReader reader, int minimum, int maximum) where T : struct
        {
            int value = reader.ReadInt32();
            // Both checks are needed: the range catches values beyond the listed members, and
            // IsDefined catches gaps inside the range.
            if (value < minimum || value > maximum || !Enum.IsDefined(typeof(T), value))
                throw new InvalidDataException("Enum value is invalid.");
            return (T)Enum.ToObject(typeof(T), value);
        }

        private static void WriteString(BinaryWriter writer, string value, int maximum)
        {
            // Null becomes empty, so a null field reads back as an empty string.
            value = value ?? string.Empty;
            if (value.Length > maximum) throw new InvalidOperationException("String is too long.");
            writer.Write(value);
        }

        private static string ReadString(BinaryReader reader, int maximum)
        {
            // The whole string is read before its length is checked; the payload size cap is what
            // limits how much that can be.
            string value = reader.ReadString();
            if (value.Length > maximum) throw new InvalidDataException("String is too long.");
            return value;
        }

        /// <summary>
        /// Holds one parsed document entry from Read until Apply turns it into the tool's
        /// saved-entry type.
        /// </summary>
        private sealed class Capture
        {
            public string DocumentKey;
            public HashSet<string> Elements;
            public FilterEditorState State;
        }
    }
}
