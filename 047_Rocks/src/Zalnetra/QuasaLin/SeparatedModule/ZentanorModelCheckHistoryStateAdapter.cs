/*
 * Serializes the Model Check history store and the last-used check options into a binary payload,
 * and restores them, reaching the store's non-public static fields through reflection. Export
 * reads the registry under its SyncRoot lock and writes a magic string, then the options, then for
 * each document an identity token and its runs; each run carries its options, reference point,
 * element ids and results. Read parses the same layout, enforces count, length, enum and
 * finite-number bounds, and rejects trailing bytes. Validate runs Read without resolving
 * documents. Apply resolves each token to a live document through the host's identity service,
 * builds new registry entries, then replaces the options and history under both locks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using ArrayFamilyCheck = Rocks.ArrayFamilyByPath.ModelCheck;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorModelCheckHistoryStateAdapter
    {
        /// <summary>
        /// Written first and compared exactly on read; any other leading string makes Read fail as
        /// an unsupported version.
        /// </summary>
        private const string Magic = "ZENTANOR-MODEL-CHECK-HISTORY-1";
        /// <summary>
        /// Caps the number of document entries, and also the character length of each document
        /// token string.
        /// </summary>
        private const int MaximumDocuments = 64;
        /// <summary>
        /// Caps the total runs summed over all documents, not per document. It also bounds the run
        /// Sequence range and the length of the RevitUser and CheckId strings.
        /// </summary>
        private const int MaximumRuns = 256;
        /// <summary>
        /// Per-run cap applied separately to candidate element ids and to results.
        /// </summary>
        private const int MaximumItems = 100000;

        /// <summary>
        /// Decoded entry that pairs a document with its runs in payload order; Document is null
        /// when Read does not resolve documents.
        /// </summary>
        private sealed class DocumentHistory
        {
            public Document Document;
            public readonly List<ArrayFamilyCheck.Services.ZalnetraCheckRun> Runs =
                new List<ArrayFamilyCheck.Services.ZalnetraCheckRun>();
        }

        /// <summary>
        /// Result of Read: the decoded session options plus one history per document, in payload
        /// order.
        /// </summary>
        private sealed class TransferState
        {
            public ArrayFamilyCheck.Core.CheckOptions LastOptions;
            public readonly List<DocumentHistory> Histories = new List<DocumentHistory>();
        }

        /// <summary>
        /// Snapshots the history registry into bytes. The options are loaded before the history
        /// lock is taken; everything else is read while holding SyncRoot, so the entries list is
        /// walked under the store's own lock.
        /// </summary>
        public static byte[] Export(IZentanorModuleHostV1 host)
        {
            ArrayFamilyCheck.Core.CheckOptions options = ArrayFamilyCheck.Services
                .ModelCheckSessionSettings.Load();
            object registry = RequiredStaticField(typeof(ArrayFamilyCheck.Services
                .ZalnetraCheckHistoryStore), "SyncRoot");
            lock (registry)
            {
                object runs = RequiredStaticField(typeof(ArrayFamilyCheck.Services
                    .ZalnetraCheckHistoryStore), "Runs");
                // The Runs object's entries field must implement IList. A missing or differently
                // typed field, or more than 64 documents, aborts before any bytes are written.
                IList entries = RequiredField(runs, "entries") as IList;
                if (entries == null || entries.Count > MaximumDocuments)
                    throw new InvalidOperationException("Model Check history registry is invalid.");

                using (var stream = new MemoryStream())
                using (var writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    writer.Write(Magic);
                    WriteOptions(writer, options);
                    writer.Write(entries.Count);
                    int totalRuns = 0;
                    // The identity service is only required when there is at least one document,
                    // so an empty history exports without a host.
                    IZentanorSessionObjectIdentityV1 identities = entries.Count == 0
                        ? null : RequiredIdentities(host);
                    foreach (object entry in entries)
                    {
                        Document document = RequiredField(entry, "Document") as Document;
                        var entryRuns = RequiredField(entry, "Value")
                            as List<ArrayFamilyCheck.Services.ZalnetraCheckRun>;
                        // totalRuns is accumulated inside the condition, so the 256 cap applies to
                        // the running sum. For example, documents with 200 and 60 runs fail on the
                        // second entry, because the sum reaches 260.
                        if (document == null || entryRuns == null ||
                            (totalRuns += entryRuns.Count) > MaximumRuns)
                            throw new InvalidOperationException("Model Check history entry is invalid.");
                        // Documents are written as session tokens. GetOrCreateToken gives each
                        // document a token that Read later turns back into a document via Resolve;
                        // a token longer than 64 characters aborts the export.
                        WriteString(writer, identities.GetOrCreateToken(document), MaximumDocuments);
                        writer.Write(entryRuns.Count);
                        foreach (ArrayFamilyCheck.Services.ZalnetraCheckRun run in entryRuns)
                            WriteRun(writer, run);
                    }
                    // Flush pushes any buffered bytes into the stream before its length is
                    // compared against the 16 MiB limit that Read also enforces.
                    writer.Flush();
                    if (stream.Length > 16777216L)
                        throw new InvalidOperationException("Model Check history is too large.");
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Parses the whole payload with every bound check but without a host. Tokens are therefore
        /// only checked for being non-empty and unique, not resolved.
        /// </summary>
        public static void Validate(byte[] payload)
        {
            Read(payload, null, false);
        }

        /// <summary>
        /// Replaces the live history and session options with the payload's contents. All parsing,
        /// liveness checks and entry construction happen before any lock is taken or anything is
        /// changed, so a failure leaves the existing store as it was.
        /// </summary>
        public static void Apply(byte[] payload, IZentanorModuleHostV1 host)
        {
            TransferState state = Read(payload, host, true);
            object runs = RequiredStaticField(typeof(ArrayFamilyCheck.Services
                .ZalnetraCheckHistoryStore), "Runs");
            IList target = RequiredField(runs, "entries") as IList;
            // The registry's entry type is taken from the list's single generic argument, so
            // entries can be created without naming that type here.
            Type[] arguments = target == null ? new Type[0] : target.GetType().GetGenericArguments();
            Type entryType = arguments.Length == 1 ? arguments[0] : null;
            if (target == null || entryType == null)
                throw new InvalidOperationException("Model Check history registry shape is unavailable.");

            var converted = new List<object>(state.Histories.Count);
            foreach (DocumentHistory entry in state.Histories)
            {
                // A token can resolve to a document that is no longer live. Such an entry aborts
                // the whole apply rather than being dropped.
                if (!ArrayFamilyCheck.Services.RevitDocumentIdentity.IsLive(entry.Document))
                    throw new InvalidDataException("Model Check document is no longer live.");
                // Passing true lets Activator use a non-public parameterless constructor. The
                // Document and Value fields, the same names Export reads, are then set by
                // reflection.
                object item = Activator.CreateInstance(entryType, true);
                RequiredFieldInfo(entryType, "Document").SetValue(item, entry.Document);
                RequiredFieldInfo(entryType, "Value").SetValue(item, entry.Runs);
                converted.Add(item);
            }

            object history = RequiredStaticField(typeof(ArrayFamilyCheck.Services
                .ZalnetraCheckHistoryStore), "SyncRoot");
            object session = RequiredStaticField(typeof(ArrayFamilyCheck.Services
                .ModelCheckSessionSettings), "SyncRoot");
            FieldInfo options = RequiredStaticFieldInfo(typeof(ArrayFamilyCheck.Services
                .ModelCheckSessionSettings), "lastOptions");
            // The session lock is taken before the history lock. The options assignment and the
            // clear-and-refill of the entries both happen while both locks are held.
            lock (session)
            {
                lock (history)
                {
                    options.SetValue(null, state.LastOptions.CloneForSession());
                    target.Clear();
                    foreach (object item in converted)
                        target.Add(item);
                }
            }
        }

        /// <summary>
        /// Decodes the layout written by Export, in the same field order. A payload that ends early
        /// surfaces as EndOfStreamException from BinaryReader; other violations surface as
        /// InvalidDataException.
        /// </summary>
        private static TransferState Read(byte[] payload, IZentanorModuleHostV1 host, bool resolveDocuments)
        {
            if (payload == null || payload.Length > 16777216)
                throw new InvalidDataException("Model Check history is invalid.");
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadString() != Magic)
                    throw new InvalidDataException("Model Check history version is unsupported.");
                var state = new TransferState { LastOptions = ReadOptions(reader) };
                // ReadCount rejects negative values, so a corrupt count can neither be negative
                // nor exceed 64 entries.
                int documentCount = ReadCount(reader, MaximumDocuments);
                IZentanorSessionObjectIdentityV1 identities = resolveDocuments && documentCount != 0
                    ? RequiredIdentities(host) : null;
                int totalRuns = 0;
                var tokens = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < documentCount; i++)
                {
                    string token = ReadString(reader, MaximumDocuments);
                    Document document = identities == null
                        ? null : identities.Resolve(token) as Document;
                    // && binds tighter than ||. An unresolved document therefore fails only when
                    // resolving, while an empty or repeated token fails in both modes; for
                    // example, the tokens "a","a" fail on the second.
                    if (resolveDocuments && document == null ||
                        token.Length == 0 || !tokens.Add(token))
                        throw new InvalidDataException("Model Check document identity is unavailable or duplicated.");
                    int runCount = ReadCount(reader, MaximumRuns);
                    // Same running-sum cap as Export, checked before any of this document's runs
                    // are read.
                    if ((totalRuns += runCount) > MaximumRuns)
                        throw new InvalidDataException("Model Check history contains too many runs.");
                    var entry = new DocumentHistory { Document = document };
                    for (int j = 0; j < runCount; j++)
                        entry.Runs.Add(ReadRun(reader, document));
                    state.Histories.Add(entry);
                }
                // The payload must end exactly after the last entry, so appended bytes are
                // rejected even when everything before them parses.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Model Check history has trailing data.");
                return state;
            }
        }

        /// <summary>
        /// Writes one run in the exact field order ReadRun expects; changing either side alone
        /// breaks the format.
        /// </summary>
        private static void WriteRun(BinaryWriter writer, ArrayFamilyCheck.Services.ZalnetraCheckRun run)
        {
            writer.Write(run.Sequence);
            // ToBinary stores the DateTime Kind together with the ticks, and FromBinary restores
            // both.
            writer.Write(run.CreatedAt.ToBinary());
            WriteString(writer, run.RevitUser, MaximumRuns);
            WriteOptions(writer, run.Options);
            WritePoint(writer, run.ReferencePoint);
            // This check runs after the run's header fields are already written; when it throws,
            // the whole export fails and its stream is discarded.
            if (run.CandidateIds.Count > MaximumItems || run.Results.Count > MaximumItems)
                throw new InvalidOperationException("Model Check run is too large.");
            writer.Write(run.CandidateIds.Count);
            foreach (ElementId id in run.CandidateIds)
                writer.Write(ArrayFamilyCheck.Core.RevitApiCompat.GetElementIdValue(id));
            writer.Write(run.Results.Count);
            foreach (ArrayFamilyCheck.Core.CheckResult result in run.Results)
                WriteResult(writer, result);
        }

        /// <summary>
        /// Rebuilds a run through its constructor with the given document; the sequence must lie in
        /// 1..256.
        /// </summary>
        private static ArrayFamilyCheck.Services.ZalnetraCheckRun ReadRun(
            BinaryReader reader, Document document)
        {
            int sequence = reader.ReadInt32();
            if (sequence < 1 || sequence > MaximumRuns)
                throw new InvalidDataException("Model Check sequence is invalid.");
            DateTime createdAt;
            // FromBinary throws ArgumentException for out-of-range values. It is rethrown as
            // InvalidDataException, so callers see one exception type for bad data.
            try { createdAt = DateTime.FromBinary(reader.ReadInt64()); }
            catch (ArgumentException) { throw new InvalidDataException("Model Check timestamp is invalid."); }
            string user = ReadString(reader, MaximumRuns);
            ArrayFamilyCheck.Core.CheckOptions options = ReadOptions(reader);
            XYZ point = ReadPoint(reader);
            int idCount = ReadCount(reader, MaximumItems);
            var ids = new List<ElementId>(idCount);
            for (int i = 0; i < idCount; i++)
                ids.Add(ArrayFamilyCheck.Core.RevitApiCompat.CreateElementId(reader.ReadInt64()));
            int resultCount = ReadCount(reader, MaximumItems);
            var results = new List<ArrayFamilyCheck.Core.CheckResult>(resultCount);
            for (int i = 0; i < resultCount; i++) results.Add(ReadResult(reader));
            return new ArrayFamilyCheck.Services.ZalnetraCheckRun(
                sequence, createdAt, user, document, options, point, ids, results);
        }

        /// <summary>
        /// Options are mandatory, and a null value aborts the export. The optional picked point is
        /// preceded by a presence flag.
        /// </summary>
        private static void WriteOptions(BinaryWriter writer, ArrayFamilyCheck.Core.CheckOptions value)
        {
            if (value == null)
                throw new InvalidOperationException("Model Check options are missing.");
            writer.Write(value.RunCoordinateCheck);
            writer.Write(value.RunDimensionCheck);
            writer.Write(value.RunTinyElementCheck);
            writer.Write(value.RunOffAxisCheck);
            writer.Write((int)value.Scope);
            writer.Write((int)value.ElementKind);
            writer.Write(value.IncludeDetailLines);
            writer.Write(value.CoordinateDecimalPlaces);
            writer.Write(value.DimensionDecimalPlaces);
            writer.Write(value.CheckX);
            writer.Write(value.CheckY);
            writer.Write(value.CheckZ);
            writer.Write((int)value.ReferenceMode);
            writer.Write(value.PickedReferencePoint != null);
            if (value.PickedReferencePoint != null) WritePoint(writer, value.PickedReferencePoint);
            WriteFinite(writer, value.TinyThresholdMillimeters);
            WriteFinite(writer, value.AllowedAxisIncrementDegrees);
            WriteFinite(writer, value.OffAxisToleranceDegrees);
        }

        /// <summary>
        /// The object initializer assigns in textual order, which must match the order in
        /// WriteOptions. Each of the three enums is accepted only in the range 0..2.
        /// </summary>
        private static ArrayFamilyCheck.Core.CheckOptions ReadOptions(BinaryReader reader)
        {
            var options = new ArrayFamilyCheck.Core.CheckOptions
            {
                RunCoordinateCheck = reader.ReadBoolean(),
                RunDimensionCheck = reader.ReadBoolean(),
                RunTinyElementCheck = reader.ReadBoolean(),
                RunOffAxisCheck = reader.ReadBoolean(),
                Scope = ReadEnum<ArrayFamilyCheck.Core.ModelCheckScope>(reader, 0, 2),
                ElementKind = ReadEnum<ArrayFamilyCheck.Core.ModelCheckElementKind>(reader, 0, 2),
                IncludeDetailLines = reader.ReadBoolean(),
                CoordinateDecimalPlaces = reader.ReadInt32(),
                DimensionDecimalPlaces = reader.ReadInt32(),
                CheckX = reader.ReadBoolean(),
                CheckY = reader.ReadBoolean(),
                CheckZ = reader.ReadBoolean(),
                ReferenceMode = ReadEnum<ArrayFamilyCheck.Core.CoordinateReferenceMode>(reader, 0, 2)
            };
            // Decimal places outside 0..12 are rejected; for example, 13 and -1 both fail.
            if (options.CoordinateDecimalPlaces < 0 || options.CoordinateDecimalPlaces > 12 ||
                options.DimensionDecimalPlaces < 0 || options.DimensionDecimalPlaces > 12)
                throw new InvalidDataException("Model Check decimal places are invalid.");
            // The picked point is read only when its flag is true; otherwise it keeps whatever
            // value the new CheckOptions gives it.
            if (reader.ReadBoolean()) options.PickedReferencePoint = ReadPoint(reader);
            options.TinyThresholdMillimeters = ReadFinite(reader);
            options.AllowedAxisIncrementDegrees = ReadFinite(reader);
            options.OffAxisToleranceDegrees = ReadFinite(reader);
            return options;
        }

        /// <summary>
        /// ElementId is written behind a presence flag, while ElementIdValue is always written as
        /// its own separate field.
        /// </summary>
        private static void WriteResult(BinaryWriter writer, ArrayFamilyCheck.Core.CheckResult value)
        {
            WriteString(writer, value.CheckId, MaximumRuns);
            // These string limits (256 for CheckId, then 512, 4096 and 8192) must match
            // ReadResult, which enforces the same limits on read.
            WriteString(writer, value.CheckName, 512);
            writer.Write((int)value.Severity);
            writer.Write(value.ElementId != null);
            if (value.ElementId != null)
                writer.Write(ArrayFamilyCheck.Core.RevitApiCompat.GetElementIdValue(value.ElementId));
            writer.Write(value.ElementIdValue);
            WriteString(writer, value.Category, 512);
            WriteString(writer, value.ElementName, 512);
            WriteString(writer, value.FamilyName, 512);
            WriteString(writer, value.TypeName, 512);
            WriteString(writer, value.Creator, 512);
            WriteString(writer, value.LastChangedBy, 512);
            WriteString(writer, value.CurrentOwner, 512);
            WriteString(writer, value.Message, 4096);
            WriteString(writer, value.Details, 8192);
            writer.Write(value.IsModelElement);
            writer.Write((int)value.Status);
        }

        private static ArrayFamilyCheck.Core.CheckResult ReadResult(BinaryReader reader)
        {
            // The CheckResult is created through a constructor that may be non-public. Its
            // properties are then filled by Set, which writes the backing fields directly instead
            // of calling setters.
            var value = (ArrayFamilyCheck.Core.CheckResult)Activator.CreateInstance(
                typeof(ArrayFamilyCheck.Core.CheckResult), true);
            Set(value, "CheckId", ReadString(reader, MaximumRuns));
            Set(value, "CheckName", ReadString(reader, 512));
            Set(value, "Severity", ReadEnum<ArrayFamilyCheck.Core.CheckSeverity>(reader, 0, 2));
            bool hasElement = reader.ReadBoolean();
            Set(value, "ElementId", hasElement
                ? ArrayFamilyCheck.Core.RevitApiCompat.CreateElementId(reader.ReadInt64()) : null);
            Set(value, "ElementIdValue", reader.ReadInt64());
            Set(value, "Category", ReadString(reader, 512));
            Set(value, "ElementName", ReadString(reader, 512));
            Set(value, "FamilyName", ReadString(reader, 512));
            Set(value, "TypeName", ReadString(reader, 512));
            Set(value, "Creator", ReadString(reader, 512));
            Set(value, "LastChangedBy", ReadString(reader, 512));
            Set(value, "CurrentOwner", ReadString(reader, 512));
            Set(value, "Message", ReadString(reader, 4096));
            Set(value, "Details", ReadString(reader, 8192));
            Set(value, "IsModelElement", reader.ReadBoolean());
            // Status allows 0..3, one more value than the other enums read here.
            Set(value, "Status", ReadEnum<ArrayFamilyCheck.Core.CheckResultStatus>(reader, 0, 3));
            return value;
        }

        private static void WritePoint(BinaryWriter writer, XYZ point)
        {
            // A null point aborts the export. ReadPoint always builds a new XYZ, so it never
            // returns null.
            if (point == null) throw new InvalidOperationException("Model Check point is missing.");
            WriteFinite(writer, point.X);
            WriteFinite(writer, point.Y);
            WriteFinite(writer, point.Z);
        }

        private static XYZ ReadPoint(BinaryReader reader)
        {
            // C# evaluates arguments left to right, so X, Y and Z are read in the order they were
            // written.
            return new XYZ(ReadFinite(reader), ReadFinite(reader), ReadFinite(reader));
        }

        private static void WriteFinite(BinaryWriter writer, double value)
        {
            // NaN and infinities are refused both when writing and when reading, so every stored
            // double is finite.
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidOperationException("Model Check numeric value is invalid.");
            writer.Write(value);
        }

        private static double ReadFinite(BinaryReader reader)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidDataException("Model Check numeric value is invalid.");
            return value;
        }

        private static int ReadCount(BinaryReader reader, int maximum)
        {
            int count = reader.ReadInt32();
            // Bounds are inclusive, so a count equal to the maximum is accepted.
            if (count < 0 || count > maximum) throw new InvalidDataException("Collection count is invalid.");
            return count;
        }

        private static T ReadEnum<T>(BinaryReader reader, int minimum, int maximum)
        {
            int value = reader.ReadInt32();
            // The range check and IsDefined together reject values outside the range and undefined
            // values inside it. For example, a Scope of 3 fails the range check.
            if (value < minimum || value > maximum || !Enum.IsDefined(typeof(T), value))
                throw new InvalidDataException("Enum value is invalid.");
            return (T)Enum.ToObject(typeof(T), value);
        }

        private static void WriteString(BinaryWriter writer, string value, int maximum)
        {
            // A null string is written as empty, so a null property reads back as an empty string.
            value = value ?? string.Empty;
            if (value.Length > maximum) throw new InvalidOperationException("String is too long.");
            // BinaryWriter writes the UTF-8 bytes after a 7-bit-encoded length prefix. The maximum
            // here limits characters, not bytes.
            writer.Write(value);
        }

        private static string ReadString(BinaryReader reader, int maximum)
        {
            string value = reader.ReadString();
            // The length check runs only after the full string has been read; the 16 MiB payload
            // cap is what bounds how large that read can be.
            if (value.Length > maximum) throw new InvalidDataException("String is too long.");
            return value;
        }

        private static object RequiredStaticField(Type type, string name)
        {
            // Only non-public static fields are searched, so a public field with this name would
            // be reported as missing.
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field.GetValue(null);
        }

        /// <summary>
        /// Returns the FieldInfo rather than its value, so Apply can assign the static field later,
        /// inside the locks.
        /// </summary>
        private static FieldInfo RequiredStaticFieldInfo(Type type, string name)
        {
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        /// <summary>
        /// Searches public and non-public instance fields on the runtime type of owner, so owner
        /// must not be null.
        /// </summary>
        private static object RequiredField(object owner, string name)
        {
            FieldInfo field = owner.GetType().GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(owner.GetType().FullName, name);
            return field.GetValue(owner);
        }

        private static FieldInfo RequiredFieldInfo(Type type, string name)
        {
            FieldInfo field = type.GetField(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null) throw new MissingFieldException(type.FullName, name);
            return field;
        }

        private static void Set(object owner, string property, object value)
        {
            // Targets the backing field of the auto-property named by property, bypassing any
            // setter. A property that is not backed this way throws MissingFieldException.
            FieldInfo backing = owner.GetType().GetField("<" + property + ">k__BackingField",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (backing == null) throw new MissingFieldException(owner.GetType().FullName, property);
            backing.SetValue(owner, value);
        }

        private static IZentanorSessionObjectIdentityV1 RequiredIdentities(IZentanorModuleHostV1 host)
        {
            // Asks the host for version 1 of the session identity service. A null host and a
            // service of another type are both treated as unavailable.
            var identities = host == null
                ? null : host.GetService("zentanor.session-object-identity.v1", 1)
                    as IZentanorSessionObjectIdentityV1;
            if (identities == null)
                throw new InvalidOperationException("The process-session identity service is unavailable.");
            return identities;
        }
    }
}
