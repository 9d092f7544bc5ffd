/*
 * Connects a Revit tool to a module host. Start obtains the Revit UI application from the host and
 * runs a start coordinator that subscribes the tool and then applies any filter state imported
 * earlier. Stop runs the same cleanup, which closes the tool's session. Stopping is gated by a
 * quiescence probe that reads private static fields of the session type through reflection and
 * reports busy whenever it cannot read them. Imported state is validated and held as a private
 * copy until the next start that succeeds, and a bounded binary state codec sits alongside.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using ZENTANOR.FilterSelectionPlus.Revit;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule {
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1 {
        /// <summary>
        /// Tracks whether this module owns a started or partly started tool. Start and Stop both
        /// consult it, and the host reference is cleared only once the coordinator reports no
        /// ownership.
        /// </summary>
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();
        private IZentanorModuleHostV1 host;
        /// <summary>
        /// Copy of the last imported payload, kept until a start succeeds. A module that is already
        /// started does not apply it, because Start returns early.
        /// </summary>
        private byte[] pendingFilterState;
        /// <summary>
        /// Builds a new descriptor on each read. The minimum and maximum Revit years are equal, so
        /// only one Revit year is admitted.
        /// </summary>
        public ZentanorModuleDescriptor Descriptor { get {
        return new ZentanorModuleDescriptor {
            ModuleId = "filter-selection-plus", Release = "0.20.65",
            AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly
                .FullName, RuntimeFamily = "netfx",
            SurfaceSchemaSha256 =
                "25BFBA7EA1C731CA4312F647D4F939FFAF6E1120367ED83E2935872FCC56E826",
            ContractVersion = 1, MinimumRevitYear = 2021, MaximumRevitYear = 2021 };
        } }
        /// <summary>
        /// One command binding, mapping the module's command id to the fully qualified type name of
        /// its entry command.
        /// </summary>
        public ZentanorCommandBinding[] Commands { get {
        return new[] { new ZentanorCommandBinding { CommandId = "filter-selection-plus",
            EntryType = "ZENTANOR.FilterSelectionPlus.Commands.FilterSelectionPlusCommand" } };
        } }
        public void Start(IZentanorModuleHostV1 value) {
            if (value == null) throw new ArgumentNullException("value");
            // A repeated Start is ignored only after a full start. After a failed start whose
            // cleanup also failed, the coordinator still holds ownership and Start tries again.
            if (startCoordinator.IsStarted) return;
            host = value;
            var application = value.GetService(
                "revit.ui-controlled-application", 1) as UIControlledApplication;
            try {
                // The subscribe step applies pending state after StartTool. If applying throws,
                // the coordinator runs StopTool as cleanup and the exception reaches the caller.
                startCoordinator.Start(
                    () => { StartTool(application);
                            if (pendingFilterState != null)
                                ZentanorFilterMemoryStateAdapter.Apply(
                                    pendingFilterState); },
                    () => StopTool(application), null);
                // Cleared only after success, so a failed start leaves the payload for the next
                // attempt.
                pendingFilterState = null;
            } catch {
                // Keeps the host when cleanup also failed, so a later Stop can still fetch the
                // application and retry cleanup.
                if (!startCoordinator.HasOwnership) host = null;
                throw;
            }
        }
        private static void StartTool(UIControlledApplication application) {}
        private static void StopTool(UIControlledApplication application) {
            FilterSelectionPlusSession.Close();
        }
        public ZentanorModuleActivity GetActivity() {
            return ZentanorToolQuiescence.GetActivity();
        }
        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context) {
            if (context == null) throw new ArgumentNullException("context");
            // Reset and Disposing stops proceed regardless of activity. Any other reason is
            // refused, with the activity's detail, while the tool reports busy or pending work.
            if (context.Reason == ZentanorModuleStopReason.Reset ||
                context.Reason == ZentanorModuleStopReason.Disposing)
                return ZentanorModuleStopDecision.Ready();
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            return !activity.IsBusy && !activity.HasPendingWork
                ? ZentanorModuleStopDecision.Ready()
                : ZentanorModuleStopDecision.Busy(activity.Detail);
        }
        public ZentanorModuleStateEnvelope ExportState() {
            // Scope and ScopeKey here are the only values ImportState accepts back, so export and
            // import must change together.
            return new ZentanorModuleStateEnvelope {
                ModuleId = "filter-selection-plus", SchemaVersion = 1,
                Scope = "process-session", ScopeKey = string.Empty,
                Payload = ZentanorFilterMemoryStateAdapter.Export() };
        }
        public void ImportState(ZentanorModuleStateEnvelope state) {
            // Checks run in this order: wrong owner, missing payload, unsupported envelope,
            // oversize payload, then the adapter's own validation. A null state reports as
            // missing, not as foreign.
            if (state != null && state.ModuleId != "filter-selection-plus")
                throw new InvalidOperationException(
                    "The module state belongs to another tool.");
            if (state == null || state.Payload == null) throw new
                InvalidOperationException(
                    "The module state is missing.");
            // 16 × 1024 × 1024 = 16,777,216 bytes; a payload of exactly that length is accepted.
            const long maximumPayloadLength = 16L * 1024L * 1024L;
            if (state.SchemaVersion != 1 ||
                state.Scope != "process-session" ||
                !string.IsNullOrEmpty(state.ScopeKey))
                throw new InvalidOperationException(
                    "The module state envelope is unsupported.");
            if (state.Payload.Length > maximumPayloadLength)
                throw new InvalidOperationException(
                    "The module state payload is too large.");
            ZentanorFilterMemoryStateAdapter.Validate(state.Payload);
            // Cloning the array means later changes to the envelope's payload cannot alter what
            // Start applies.
            pendingFilterState = (byte[])state.Payload.Clone();
        }
        public void Stop(ZentanorModuleStopContext context) {
            // Without ownership there is nothing to clean up, so Stop does not touch the host.
            if (!startCoordinator.HasOwnership) return;
            var application = host == null ? null : host.GetService(
                "revit.ui-controlled-application", 1) as UIControlledApplication;
            // StopTool does not use its argument, so a null application from a missing host still
            // closes the session. If cleanup throws, the exception propagates before host is
            // cleared.
            startCoordinator.Stop(() => StopTool(application));
            if (!startCoordinator.HasOwnership) host = null;
        }
    }

    /// <summary>
    /// Two flags give three states: idle, started, or attempted (a start whose cleanup threw).
    /// HasOwnership covers the last two, so Stop can retry cleanup.
    /// </summary>
    internal sealed class ZentanorAdapterStartCoordinator {
        private bool attempted;
        private bool started;
        public bool HasOwnership {
            get { return attempted || started; }
        }
        public bool IsStarted { get { return started; } }
        public void Start(Action subscribe, Action cleanup,
            Action afterSubscribe) {
            if (subscribe == null) throw new ArgumentNullException("subscribe");
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (started) return;
            attempted = true;
            try {
                subscribe();
                if (afterSubscribe != null) afterSubscribe();
                started = true;
                attempted = false;
            } catch {
                try {
                    cleanup();
                    attempted = false;
                } catch {
                    attempted = true;
                }
                throw;
            }
        }
        public void Stop(Action cleanup) {
            if (cleanup == null) throw new ArgumentNullException("cleanup");
            if (!HasOwnership) return;
            // Flags are reset only after cleanup returns, so a throwing cleanup leaves ownership
            // in place for another Stop.
            cleanup();
            started = false;
            attempted = false;
        }
    }

    /// <summary>
    /// Export writes one version byte. Import treats an empty payload as nothing to restore;
    /// otherwise it requires exactly the single byte 1 with no trailing bytes.
    /// </summary>
    internal static class ZentanorToolStateCodec {
        private const int MaximumItems = 4096;
        /// <summary>
        /// 64 × 1024 = 65,536 bytes per encoded string, while MaximumItems bounds list lengths at
        /// 4096.
        /// </summary>
        private const int MaximumStringBytes = 64 * 1024;
        public static byte[] Export() {
            using (var stream = new MemoryStream()) {
                using (var writer = new BinaryWriter(stream, Encoding.UTF8)) {
                    writer.Write((byte)1);
                    writer.Flush();
                    return stream.ToArray();
                }
            }
        }
        public static void Import(byte[] payload) {
            if (payload == null) throw new InvalidDataException(
                "Module state payload is missing.");
            if (payload.Length == 0) return;
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8)) {
                byte version = reader.ReadByte();
                if (version != 1) throw new InvalidDataException(
                    "Module state schema is unsupported.");
                if (stream.Position != stream.Length) throw new
                    InvalidDataException(
                        "Module state contains trailing data.");
            }
        }
        private static void WriteString(BinaryWriter writer, string value) {
            // A null string is written the same as an empty one: an Int32 byte count followed by
            // the UTF-8 bytes.
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes) throw new
                InvalidDataException("Module state string is too long.");
            writer.Write(bytes.Length); writer.Write(bytes);
        }
        private static string ReadString(BinaryReader reader) {
            int count = reader.ReadInt32();
            if (count < 0 || count > MaximumStringBytes) throw new
                InvalidDataException(
                    "Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(count);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is turned into an error here.
            if (bytes.Length != count) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
        private static void WriteStrings(BinaryWriter writer,
            IList<string> values) {
            // A null list is written as count 0, so it reads back as an empty list.
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems) throw new InvalidDataException(
                "Module state list is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++)
                WriteString(writer, values[index]);
        }
        private static List<string> ReadStrings(BinaryReader reader) {
            int count = ReadRange(reader, 0, MaximumItems, "string count");
            var values = new List<string>(count);
            for (int index = 0; index < count; index++)
                values.Add(ReadString(reader));
            return values;
        }
        private static int ReadRange(BinaryReader reader, int minimum,
            int maximum, string field) {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
        private static double ReadFinite(BinaryReader reader, double minimum,
            double maximum, string field) {
            double value = reader.ReadDouble();
            // NaN fails every comparison, so without the explicit check it would pass the range
            // test. Infinities are rejected even when the bounds themselves are infinite.
            if (double.IsNaN(value) || double.IsInfinity(value) ||
                value < minimum || value > maximum) throw new
                InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }

    internal static class ZentanorToolQuiescence {
        public static ZentanorModuleActivity GetActivity() {
            try {
                // Reads the session's private static form and handler fields; either one being
                // non-null counts as busy.
                bool busy = StaticField(
                    "ZENTANOR.FilterSelectionPlus.Revit.FilterSelectionPlusSession",
                    "form") != null ||
                    StaticField(
                    "ZENTANOR.FilterSelectionPlus.Revit.FilterSelectionPlusSession",
                                        "handler") != null;
                return busy ? Busy("Filter Selection+ has an open window or external-event request.") : ZentanorModuleActivity.Idle;
            } catch (Exception exception) {
                return Busy("Quiescence could not be proven: " +
                    exception.GetType().Name + ".");
            }
        }
        private static ZentanorModuleActivity Busy(string detail) {
            // Passes true for both Boolean arguments along with the detail text.
            return new ZentanorModuleActivity(true, true, detail);
        }
        private static object StaticField(string typeName,
            string fieldName) {
            var type = RequiredType(typeName);
            // Only non-public static fields are found, so a field made public would raise
            // MissingFieldException.
            var field = type.GetField(fieldName,
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Static);
            if (field == null) throw new System.MissingFieldException(typeName,
                fieldName);
            return field.GetValue(null);
        }
        private static object RequiredStaticField(string typeName,
            string fieldName) {
            object value = StaticField(typeName, fieldName);
            if (value == null) throw new InvalidOperationException(
                typeName + "." + fieldName + " is unavailable.");
            return value;
        }
        private static bool RequiredStaticBoolean(string typeName,
            string fieldName) {
            object value = StaticField(typeName, fieldName);
            if (!(value is bool)) throw new InvalidOperationException(
                typeName + "." + fieldName + " is not Boolean.");
            return (bool)value;
        }
        private static int RequiredCount(object value) {
            var property = value.GetType().GetProperty("Count",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
            // Count may be public or non-public but must be declared as int.
            if (property == null || property.PropertyType != typeof(int))
                throw new System.MissingMemberException(value.GetType().FullName,
                    "Count");
            return (int)property.GetValue(value, null);
        }
        private static int RequiredCollectionCount(object owner,
            string fieldName) {
            var field = owner.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            if (field == null) throw new System.MissingFieldException(
                owner.GetType().FullName, fieldName);
            var collection = field.GetValue(owner) as System.Collections.ICollection;
            if (collection == null) throw new InvalidOperationException(
                owner.GetType().FullName + "." + fieldName + " is not a collection.");
            return collection.Count;
        }
        private static bool ControllerOwnsWork(object controller) {
            // A disposed controller owns no work. Otherwise an open form or displayed run owns
            // work, and failing those, a non-empty request queue does. A null queue throws rather
            // than counting as empty.
            if (RequiredInstanceBoolean(controller, "disposed")) return false;
            if (InstanceField(controller, "form") != null ||
                InstanceField(controller, "displayedRun") != null) return true;
            object requests = InstanceField(controller, "requests");
            if (requests == null) throw new InvalidOperationException(
                "Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }
        private static object InstanceField(object owner, string fieldName) {
            var field = owner.GetType().GetField(fieldName,
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            if (field == null) throw new System.MissingFieldException(
                owner.GetType().FullName, fieldName);
            return field.GetValue(owner);
        }
        private static bool RequiredInstanceBoolean(object owner,
            string fieldName) {
            object value = InstanceField(owner, fieldName);
            if (!(value is bool)) throw new InvalidOperationException(
                owner.GetType().FullName + "." + fieldName + " is not Boolean.");
            return (bool)value;
        }
        private static Type RequiredType(string typeName) {
            // Looks only in this assembly. Passing false and then throwing TypeLoadException gives
            // one consistent failure, which GetActivity reports as busy.
            var type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) throw new System.TypeLoadException(typeName);
            return type;
        }
    }
}
