/*
 * Hosts the floor-layers-tags tool as a loadable module. ZentanorSeparatedToolModule answers the
 * host's descriptor, command, start, stop and state calls. Start and Stop go through
 * ZentanorAdapterStartCoordinator, which records whether the module still owns something that
 * needs cleanup, even after a failed start. Stop requests ask ZentanorToolQuiescence whether the
 * tool is idle. State export and import pass through ZentanorToolStateCodec, a versioned binary
 * format for the two option sets held in ZalnetraSessionSettings, and import checks the whole
 * payload before it replaces those settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    /// <summary>
    /// Tracks two flags. started is set after a fully successful Start. attempted is set while a
    /// Start is running, and stays set after a failed Start whose cleanup also failed. Ownership,
    /// and with it the need to clean up, means either flag is set.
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
        /// Runs subscribe, then afterSubscribe if one is given, and only then sets started. Calling
        /// Start again after a success does nothing. If either step throws, cleanup runs: when
        /// cleanup succeeds, ownership is dropped; when cleanup throws, attempted stays true so a
        /// later Stop still runs cleanup.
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
                    attempted = true;
                }
                // A bare throw rethrows the exception caught by the outer catch, with its stack
                // trace. An exception thrown by cleanup is dropped here.
                throw;
            }
        }

        /// <summary>
        /// Runs cleanup only when something is owned. The flags are cleared only after cleanup
        /// returns, so if cleanup throws, ownership remains and Stop can be called again to retry.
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

    /// <summary>
    /// Module entry point called by the host. The host reference is kept from Start to Stop so that
    /// Stop can look up the Revit application again.
    /// </summary>
    public sealed class ZentanorSeparatedToolModule : IZentanorModuleV1
    {
        private readonly ZentanorAdapterStartCoordinator startCoordinator =
            new ZentanorAdapterStartCoordinator();
        private IZentanorModuleHostV1 host;

        public ZentanorModuleDescriptor Descriptor
        {
            get
            {
                // The descriptor is rebuilt on each read. Its values must match
                // ZentanorModuleBuildInfo, and the minimum and maximum year of 2022 limit loading
                // to that single Revit year.
                return new ZentanorModuleDescriptor
                {
                    ModuleId = "floor-layers-tags",
                    Release = "0.2.1",
                    AssemblyIdentity = typeof(ZentanorSeparatedToolModule).Assembly.FullName,
                    RuntimeFamily = "netfx",
                    SurfaceSchemaSha256 = "EB35E7DA08B7CB2E17E0087A8A97693FDEB7CB69513BCB1EF6DAE88F7546C60E",
                    ContractVersion = 1,
                    MinimumRevitYear = 2022,
                    MaximumRevitYear = 2022
                };
            }
        }

        /// <summary>
        /// Builds a new array with one binding on each read. EntryType names the command class by
        /// its full type name in a string, so renaming or moving FloorLayersCommand needs this
        /// string changed as well.
        /// </summary>
        public ZentanorCommandBinding[] Commands
        {
            get
            {
                return new[]
                {
                    new ZentanorCommandBinding
                    {
                        CommandId = "floor-layers-tags",
                        EntryType = "Rocks.ArrayFamilyByPath.FloorLayersCommand"
                    }
                };
            }
        }

        /// <summary>
        /// Returns without changes if the module is already started. The application is fetched
        /// with as, so it is null when the service returns any other type, and StartTool and
        /// StopTool receive it as it is.
        /// </summary>
        public void Start(IZentanorModuleHostV1 value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (startCoordinator.IsStarted) return;
            host = value;
            UIControlledApplication application = value.GetService("revit.ui-controlled-application", 1)
                as UIControlledApplication;
            try
            {
                // StartTool is the subscribe step, StopTool is the cleanup step, and there is no
                // afterSubscribe step.
                startCoordinator.Start(() => StartTool(application), () => StopTool(application), null);
            }
            catch
            {
                // host is cleared only when the coordinator holds nothing. If the start failed and
                // its cleanup also failed, host is kept so that Stop can reach the application
                // later.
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

        public ZentanorModuleStopDecision PrepareStop(ZentanorModuleStopContext context)
        {
            if (context == null) throw new ArgumentNullException("context");
            // Revit shutdown and Upgrade are always accepted; only other reasons wait for the tool to
            // become idle.
            if (context.Reason == ZentanorModuleStopReason.RevitShutdown ||
                context.Reason == ZentanorModuleStopReason.Upgrade)
            {
                return ZentanorModuleStopDecision.Ready();
            }

            // For any other reason the module is ready only when the tool is neither busy nor
            // holding pending work. Otherwise the activity's Detail text is passed back with the
            // Busy decision.
            ZentanorModuleActivity activity = ZentanorToolQuiescence.GetActivity();
            return !activity.IsBusy && !activity.HasPendingWork
                ? ZentanorModuleStopDecision.Ready()
                : ZentanorModuleStopDecision.Busy(activity.Detail);
        }

        /// <summary>
        /// The fixed fields here are exactly the values ImportState requires, so an exported state
        /// can be imported back into this module.
        /// </summary>
        public ZentanorModuleStateEnvelope ExportState()
        {
            return new ZentanorModuleStateEnvelope
            {
                ModuleId = "floor-layers-tags",
                SchemaVersion = 1,
                Scope = "process-session",
                ScopeKey = string.Empty,
                Payload = ZentanorToolStateCodec.Export()
            };
        }

        /// <summary>
        /// Checks run in this order: a non-null state that names another module, then a missing
        /// state or payload, then the schema version, scope and scope key, then the payload size. A
        /// null state therefore reports missing rather than another tool. The codec import runs
        /// only after every check passes.
        /// </summary>
        public void ImportState(ZentanorModuleStateEnvelope state)
        {
            if (state != null && state.ModuleId != "floor-layers-tags")
            {
                throw new InvalidOperationException("The module state belongs to another tool.");
            }
            if (state == null || state.Payload == null)
            {
                throw new InvalidOperationException("The module state is missing.");
            }
            if (state.SchemaVersion != 1 || state.Scope != "process-session" ||
                !string.IsNullOrEmpty(state.ScopeKey))
            {
                throw new InvalidOperationException("The module state envelope is unsupported.");
            }
            // 16 * 1024 * 1024 is 16,777,216 bytes. A payload of exactly that size is accepted.
            if (state.Payload.Length > 16 * 1024 * 1024)
            {
                throw new InvalidOperationException("The module state payload is too large.");
            }
            ZentanorToolStateCodec.Import(state.Payload);
        }

        /// <summary>
        /// Does nothing unless the coordinator owns something. The application is looked up again
        /// through the stored host, or is null when there is no host. If StopTool throws, the
        /// exception leaves before host is cleared, so both host and ownership stay in place for
        /// another Stop.
        /// </summary>
        public void Stop(ZentanorModuleStopContext context)
        {
            if (!startCoordinator.HasOwnership) return;
            UIControlledApplication application = host == null ? null : host.GetService(
                "revit.ui-controlled-application", 1) as UIControlledApplication;
            startCoordinator.Stop(() => StopTool(application));
            if (!startCoordinator.HasOwnership) host = null;
        }
    }

    /// <summary>
    /// Reports whether the tool has work in progress. GetActivity returns Idle and turns any
    /// exception into a Busy result. The private helpers read nonpublic fields by reflection and
    /// throw when a type, a field or an expected value is missing.
    /// </summary>
    internal static class ZentanorToolQuiescence
    {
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

        /// <summary>
        /// Passes true for both Boolean arguments, together with the detail text.
        /// </summary>
        private static ZentanorModuleActivity Busy(string detail)
        {
            return new ZentanorModuleActivity(true, true, detail);
        }

        /// <summary>
        /// Looks up a nonpublic static field on a type in this assembly. A missing field throws
        /// MissingFieldException instead of returning null, so a null result means the field exists
        /// but holds null.
        /// </summary>
        private static object StaticField(string typeName, string fieldName)
        {
            Type type = RequiredType(typeName);
            FieldInfo field = type.GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null) throw new MissingFieldException(typeName, fieldName);
            return field.GetValue(null);
        }

        private static object RequiredStaticField(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (value == null)
            {
                throw new InvalidOperationException(typeName + "." + fieldName + " is unavailable.");
            }
            return value;
        }

        /// <summary>
        /// A null value also fails the is bool test, so a null field is reported as not Boolean.
        /// </summary>
        private static bool RequiredStaticBoolean(string typeName, string fieldName)
        {
            object value = StaticField(typeName, fieldName);
            if (!(value is bool))
            {
                throw new InvalidOperationException(typeName + "." + fieldName + " is not Boolean.");
            }
            return (bool)value;
        }

        /// <summary>
        /// Finds a Count property, public or not, and requires it to be of type int. A Count of any
        /// other type is treated as missing.
        /// </summary>
        private static int RequiredCount(object value)
        {
            PropertyInfo count = value.GetType().GetProperty("Count",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (count == null || count.PropertyType != typeof(int))
            {
                throw new MissingMemberException(value.GetType().FullName, "Count");
            }
            return (int)count.GetValue(value, null);
        }

        /// <summary>
        /// Unlike RequiredCount, this reads a nonpublic instance field and requires the value to
        /// implement the non-generic ICollection. A null field value also fails the as cast and is
        /// reported as not a collection.
        /// </summary>
        private static int RequiredCollectionCount(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
            ICollection collection = field.GetValue(owner) as ICollection;
            if (collection == null)
            {
                throw new InvalidOperationException(
                    owner.GetType().FullName + "." + fieldName + " is not a collection.");
            }
            return collection.Count;
        }

        /// <summary>
        /// The order matters. A disposed controller owns nothing, whatever its other fields hold.
        /// Otherwise an open form or a displayed run counts as work, and only after that is the
        /// request queue's count checked.
        /// </summary>
        private static bool ControllerOwnsWork(object controller)
        {
            if (RequiredInstanceBoolean(controller, "disposed")) return false;
            if (InstanceField(controller, "form") != null ||
                InstanceField(controller, "displayedRun") != null)
            {
                return true;
            }

            object requests = InstanceField(controller, "requests");
            if (requests == null) throw new InvalidOperationException("Model Check request queue is unavailable.");
            return RequiredCount(requests) != 0;
        }

        /// <summary>
        /// With NonPublic and Instance, GetField does not return private fields declared in a base
        /// class. Such a field is treated as absent and throws MissingFieldException.
        /// </summary>
        private static object InstanceField(object owner, string fieldName)
        {
            FieldInfo field = owner.GetType().GetField(fieldName,
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null) throw new MissingFieldException(owner.GetType().FullName, fieldName);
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
        /// GetType with throwOnError false returns null instead of throwing, and that null becomes
        /// a TypeLoadException. Only this assembly is searched, so typeName must be the full name
        /// of a type defined here.
        /// </summary>
        private static Type RequiredType(string typeName)
        {
            Type type = typeof(ZentanorToolQuiescence).Assembly.GetType(typeName, false);
            if (type == null) throw new TypeLoadException(typeName);
            return type;
        }
    }

    internal static class ZentanorToolStateCodec
    {
        /// <summary>
        /// Counts above this limit are rejected on write and on read; on read the check happens
        /// before any list is allocated.
        /// </summary>
        private const int MaximumItems = 4096;
        /// <summary>
        /// 65,536 UTF-8 bytes per string, checked both on write and on read.
        /// </summary>
        private const int MaximumStringBytes = 64 * 1024;

        public static byte[] Export()
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8))
            {
                // Export always writes version 2. Import also accepts version 1 payloads.
                writer.Write((byte)2);

                FloorLayersOptions layers = ZalnetraSessionSettings.LastFloorLayersOptions;
                // Presence flag. When it is false the block is skipped, and Import restores the
                // setting as null.
                writer.Write(layers != null);
                if (layers != null)
                {
                    writer.Write((int)layers.ParameterSource);
                    WriteString(writer, layers.ParameterName);
                    WriteString(writer, layers.MaterialInfoParameter1);
                    WriteString(writer, layers.MaterialInfoParameter2);
                    WriteString(writer, layers.Separator);
                    writer.Write(layers.IncludeThickness);
                    writer.Write((int)layers.ThicknessPlacement);
                    // The reader takes this value back with ReadInt32 and the unit factor with
                    // ReadDouble, so the written types must stay int and double for the offsets to
                    // line up.
                    writer.Write(layers.DecimalPlaces);
                    writer.Write(layers.UnitFactor);
                    WriteString(writer, layers.UnitLabel);
                    writer.Write(layers.AddTagsInViews);
                }

                FloorTagPlacementOptions placement = ZalnetraSessionSettings.LastFloorTagPlacementOptions;
                writer.Write(placement != null);
                if (placement != null)
                {
                    WriteElementId(writer, placement.TagTypeId);
                    writer.Write(placement.UseZalnetraTagFamily);
                    writer.Write(placement.SkipExistingTags);
                    WriteElementIds(writer, placement.ViewIds);
                    WriteElementIds(writer, placement.FloorTypeIds);
                }
                // The version 2 fields come after the placement block. The bytes before them are
                // therefore laid out as in version 1, and Import reads both versions the same way
                // up to this point.
                if (layers != null)
                {
                    WriteString(writer, layers.TargetParameterGuid);
                    writer.Write(layers.TargetParameterIsInstance);
                    writer.Write(layers.UseFileUnits);
                    WriteString(writer, layers.LengthUnitId);
                    writer.Write(layers.IncludeUnitLabel);
                }
                writer.Flush();
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// A null payload throws, while an empty payload returns without touching the stored
        /// settings. Everything is read into locals first and assigned only after the trailing-data
        /// check, so any exception leaves the previous settings in place.
        /// </summary>
        public static void Import(byte[] payload)
        {
            if (payload == null) throw new InvalidDataException("Module state payload is missing.");
            if (payload.Length == 0) return;

            using (MemoryStream buffer = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(buffer, Encoding.UTF8))
            {
                byte version = reader.ReadByte();
                if (version != 1 && version != 2)
                    throw new InvalidDataException("Module state schema is unsupported.");

                FloorLayersOptions layers = null;
                if (reader.ReadBoolean())
                {
                    // Fields are read in Export's order. The ranges match the enums' 0 and 1
                    // values, decimal places from 0 to 12, and a finite unit factor from 0 to 1e9.
                    layers = new FloorLayersOptions
                    {
                        ParameterSource = (FloorLayersParameterSource)ReadRange(reader, 0, 1, "parameter source"),
                        ParameterName = ReadString(reader),
                        MaterialInfoParameter1 = ReadString(reader),
                        MaterialInfoParameter2 = ReadString(reader),
                        Separator = ReadString(reader),
                        IncludeThickness = reader.ReadBoolean(),
                        ThicknessPlacement = (ThicknessPlacement)ReadRange(reader, 0, 1, "thickness placement"),
                        DecimalPlaces = ReadRange(reader, 0, 12, "decimal places"),
                        UnitFactor = ReadFinite(reader, 0.0, 1000000000.0, "unit factor"),
                        UnitLabel = ReadString(reader),
                        AddTagsInViews = reader.ReadBoolean()
                    };
                }

                FloorTagPlacementOptions placement = null;
                if (reader.ReadBoolean())
                {
                    placement = new FloorTagPlacementOptions
                    {
                        TagTypeId = ReadElementId(reader),
                        UseZalnetraTagFamily = reader.ReadBoolean(),
                        SkipExistingTags = reader.ReadBoolean()
                    };
                    placement.ViewIds.AddRange(ReadElementIds(reader));
                    placement.FloorTypeIds.AddRange(ReadElementIds(reader));
                }

                // Version 1 data has no newer fields, so MigrateLegacyUnits fills in the unit
                // settings instead. When there is no floor-layer block, there is no version 2 tail
                // to read either.
                if (layers != null)
                {
                    if (version == 2)
                    {
                        layers.TargetParameterGuid = ReadString(reader);
                        layers.TargetParameterIsInstance = reader.ReadBoolean();
                        layers.UseFileUnits = reader.ReadBoolean();
                        layers.LengthUnitId = ReadString(reader);
                        layers.IncludeUnitLabel = reader.ReadBoolean();
                    }
                    else
                    {
                        FloorLayersCommand.MigrateLegacyUnits(layers);
                    }
                }

                // Rejects leftover bytes, for example a version 2 tail sitting behind a header
                // that says version 1.
                if (buffer.Position != buffer.Length)
                    throw new InvalidDataException("Module state contains trailing data.");

                // Both settings are replaced. A payload whose presence flag is false therefore
                // clears that setting to null.
                ZalnetraSessionSettings.LastFloorLayersOptions = layers;
                ZalnetraSessionSettings.LastFloorTagPlacementOptions = placement;
            }
        }

        /// <summary>
        /// Writes a 4-byte length and then the UTF-8 bytes, not BinaryWriter's own string format.
        /// Null is stored as an empty string, so it reads back as "" rather than null. For example,
        /// "mm" is written as 2 followed by two bytes.
        /// </summary>
        private static void WriteString(BinaryWriter writer, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes)
                throw new InvalidDataException("Module state string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        /// <summary>
        /// At the end of the stream ReadBytes returns fewer bytes instead of throwing, so the
        /// length comparison turns a truncated string into an EndOfStreamException.
        /// </summary>
        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes)
                throw new InvalidDataException("Module state string length is invalid.");
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// A count followed by that many strings, each in WriteString's format; a null list is
        /// written as a count of 0.
        /// </summary>
        private static void WriteStrings(BinaryWriter writer, IList<string> values)
        {
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems)
                throw new InvalidDataException("Module state list is too long.");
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

        /// <summary>
        /// A null list is written as a count of 0, so it reads back as an empty list, not null.
        /// </summary>
        private static void WriteElementIds(BinaryWriter writer, IList<ElementId> values)
        {
            int count = values == null ? 0 : values.Count;
            if (count > MaximumItems)
                throw new InvalidDataException("Element id state is too long.");
            writer.Write(count);
            for (int index = 0; index < count; index++) WriteElementId(writer, values[index]);
        }

        private static List<ElementId> ReadElementIds(BinaryReader reader)
        {
            int count = ReadRange(reader, 0, MaximumItems, "element id count");
            List<ElementId> values = new List<ElementId>(count);
            for (int index = 0; index < count; index++) values.Add(ReadElementId(reader));
            return values;
        }

        /// <summary>
        /// A null id is stored as the marker long.MinValue, and every other id is widened to 64
        /// bits. For example, an id of -1 is written as -1 and reads back as an ElementId of -1,
        /// which stays distinct from null.
        /// </summary>
        private static void WriteElementId(BinaryWriter writer, ElementId value)
        {
            if (value == null)
            {
                writer.Write(long.MinValue);
                return;
            }
            writer.Write((long)value.IntegerValue);
        }

        /// <summary>
        /// Ids are rebuilt with the int ElementId constructor, so any value outside the int range,
        /// other than the null marker, is rejected.
        /// </summary>
        private static ElementId ReadElementId(BinaryReader reader)
        {
            long value = reader.ReadInt64();
            if (value == long.MinValue) return null;
            if (value < int.MinValue || value > int.MaxValue)
                throw new InvalidDataException("Legacy element id is out of range.");
            return new ElementId((int)value);
        }

        /// <summary>
        /// Both bounds are inclusive: ReadRange(reader, 0, 12, ...) accepts 0 and 12 and rejects -1
        /// and 13.
        /// </summary>
        private static int ReadRange(BinaryReader reader, int minimum, int maximum, string field)
        {
            int value = reader.ReadInt32();
            if (value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }

        /// <summary>
        /// The IsNaN test is needed because every comparison with NaN is false, so NaN would
        /// otherwise pass both range checks. Infinities would already fail them.
        /// </summary>
        private static double ReadFinite(BinaryReader reader, double minimum, double maximum, string field)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > maximum)
                throw new InvalidDataException("Invalid " + field + ".");
            return value;
        }
    }
}
