/*
 * Saves and restores the zoom-selection history that ZoomSelectionHistory keeps in a non-public
 * static dictionary, which is reached through reflection. Export reads each live document's
 * LastNonEmpty id list, swaps the document for a token from the host's session identity service,
 * sorts by token and writes a versioned binary payload. Validate runs the same parser with no
 * identity service, so it checks only layout and limits. Apply parses, resolves every token back
 * to a live document and builds fresh snapshot objects before touching the dictionary. Two
 * constant classes describe the module and tool to the host.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalnetra.QuasaLin.Modules;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    internal static class ZentanorZoomHistoryStateAdapter
    {
        /// <summary>
        /// These limits bound both writing and reading, so a payload Export produces stays within
        /// what Parse accepts.
        /// </summary>
        private const int MaximumDocuments = 128;
        private const int MaximumIds = 4096;
        private const int MaximumStringBytes = 64 * 1024;

        public static byte[] Export(IZentanorModuleHostV1 host)
        {
            IZentanorSessionObjectIdentityV1 identities = RequiredIdentities(host);
            IDictionary history = RequiredHistory();
            if (history.Count > MaximumDocuments) throw new InvalidDataException("Zoom history contains too many documents.");
            var documents = new System.Collections.Generic.List<Parsed>();
            foreach (DictionaryEntry entry in history)
            {
                var document = entry.Key as Document;
                // Keys that are not a Document, or whose document is no longer valid, are skipped
                // and do not fail the export.
                if (document == null || !document.IsValidObject) continue;
                var ids = RequiredLastNonEmpty(entry.Value);
                if (ids.Count > MaximumIds) throw new InvalidDataException("Zoom history contains too many element identities.");
                // The id list is copied, so later changes to the live snapshot do not alter what
                // gets written.
                documents.Add(new Parsed { Token = identities.GetOrCreateToken(document), UniqueIds = new System.Collections.Generic.List<string>(ids) });
            }
            // An ordinal sort by token makes the bytes independent of dictionary enumeration
            // order, so the same history yields the same payload.
            documents.Sort((left, right) => string.CompareOrdinal(left.Token, right.Token));
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Layout: schema byte 1, int32 document count, then per document a token string,
                // an int32 id count and the id strings. For example, one document with token "a"
                // and no ids takes 1 + 4 + (4 + 1) + 4 = 14 bytes.
                writer.Write((byte)1);
                writer.Write(documents.Count);
                foreach (Parsed document in documents)
                {
                    WriteString(writer, document.Token);
                    writer.Write(document.UniqueIds.Count);
                    foreach (string id in document.UniqueIds) WriteString(writer, id);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Passing null identities makes Parse skip token resolution, so a payload can be checked
        /// without live documents.
        /// </summary>
        public static void Validate(byte[] payload) { Parse(payload, null); }

        public static void Apply(byte[] payload, IZentanorModuleHostV1 host)
        {
            IZentanorSessionObjectIdentityV1 identities = RequiredIdentities(host);
            System.Collections.Generic.List<Parsed> parsed = Parse(payload, identities);
            IDictionary history = RequiredHistory();
            // The nested Snapshot type is looked up by name, and a missing type throws rather than
            // leaving the history half-restored.
            Type snapshotType = typeof(Rocks.ArrayFamilyByPath.ZoomSelectionHistory).GetNestedType("Snapshot", BindingFlags.NonPublic);
            if (snapshotType == null) throw new TypeLoadException("ZoomSelectionHistory.Snapshot");
            var replacement = new System.Collections.Generic.List<DictionaryEntry>();
            foreach (Parsed document in parsed)
            {
                // The true argument lets Activator use a non-public parameterless constructor.
                object snapshot = Activator.CreateInstance(snapshotType, true);
                FieldInfo field = snapshotType.GetField("LastNonEmpty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null) throw new MissingFieldException(snapshotType.FullName, "LastNonEmpty");
                field.SetValue(snapshot, new System.Collections.Generic.List<string>(document.UniqueIds));
                // The replacement list is built completely first, so a parse, resolution or
                // reflection failure throws before the dictionary is cleared.
                replacement.Add(new DictionaryEntry(document.Document, snapshot));
            }
            // After this step the dictionary holds exactly the parsed documents, and documents
            // absent from the payload lose their history.
            history.Clear();
            foreach (DictionaryEntry entry in replacement) history.Add(entry.Key, entry.Value);
        }

        private static System.Collections.Generic.List<Parsed> Parse(byte[] payload, IZentanorSessionObjectIdentityV1 identities)
        {
            if (payload == null) throw new InvalidDataException("Zoom history payload is missing.");
            var parsed = new System.Collections.Generic.List<Parsed>();
            var tokens = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            using (var stream = new MemoryStream(payload, false))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadByte() != 1) throw new InvalidDataException("Zoom history schema is unsupported.");
                int documents = ReadCount(reader, MaximumDocuments, "document");
                for (int documentIndex = 0; documentIndex < documents; documentIndex++)
                {
                    string token = ReadString(reader);
                    // Tokens must be non-empty and unique under ordinal comparison, which matches
                    // the ordinal sort used by Export.
                    if (string.IsNullOrEmpty(token) || !tokens.Add(token)) throw new InvalidDataException("Zoom history token is invalid or duplicated.");
                    int count = ReadCount(reader, MaximumIds, "identity");
                    var ids = new System.Collections.Generic.List<string>(count);
                    for (int i = 0; i < count; i++)
                    {
                        string id = ReadString(reader);
                        if (string.IsNullOrEmpty(id)) throw new InvalidDataException("Zoom element identity is empty.");
                        ids.Add(id);
                    }
                    Document document = null;
                    if (identities != null)
                    {
                        document = identities.Resolve(token) as Document;
                        // When resolving, a single token that does not map to a valid document
                        // rejects the whole payload.
                        if (document == null || !document.IsValidObject) throw new InvalidDataException("Zoom history document is no longer available.");
                    }
                    parsed.Add(new Parsed { Token = token, UniqueIds = ids, Document = document });
                }
                // Trailing bytes after the last document make the payload invalid rather than
                // being ignored.
                if (stream.Position != stream.Length) throw new InvalidDataException("Zoom history contains trailing data.");
            }
            return parsed;
        }

        private static IZentanorSessionObjectIdentityV1 RequiredIdentities(IZentanorModuleHostV1 host)
        {
            if (host == null) throw new InvalidOperationException("The module host is unavailable.");
            // The service is requested by its name and version 1 and must implement the expected
            // interface.
            var identities = host.GetService("zentanor.session-object-identity.v1", 1) as IZentanorSessionObjectIdentityV1;
            if (identities == null) throw new InvalidOperationException("The process-session identity service is unavailable.");
            return identities;
        }

        private static IDictionary RequiredHistory()
        {
            FieldInfo field = typeof(Rocks.ArrayFamilyByPath.ZoomSelectionHistory).GetField("History", BindingFlags.NonPublic | BindingFlags.Static);
            var history = field == null ? null : field.GetValue(null) as IDictionary;
            if (history == null) throw new MissingFieldException(typeof(Rocks.ArrayFamilyByPath.ZoomSelectionHistory).FullName, "History");
            return history;
        }

        private static System.Collections.Generic.List<string> RequiredLastNonEmpty(object snapshot)
        {
            if (snapshot == null) throw new InvalidDataException("Zoom history snapshot is null.");
            FieldInfo field = snapshot.GetType().GetField("LastNonEmpty", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The field value must be a List<string>, and any other type is reported as a missing
            // field.
            var value = field == null ? null : field.GetValue(snapshot) as System.Collections.Generic.List<string>;
            if (value == null) throw new MissingFieldException(snapshot.GetType().FullName, "LastNonEmpty");
            return value;
        }

        private static int ReadCount(BinaryReader reader, int maximum, string field)
        {
            int value = reader.ReadInt32();
            // Negative counts and counts above the limit are rejected before any list is sized
            // from them.
            if (value < 0 || value > maximum) throw new InvalidDataException("Invalid Zoom " + field + " count.");
            return value;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // A null string is written as empty, and Parse rejects empty tokens and ids, so such a
            // payload fails when read back.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes) throw new InvalidDataException("Zoom history string is too long.");
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes) throw new InvalidDataException("Zoom history string length is invalid.");
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, which
            // the next check turns into an EndOfStreamException.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Holds one document's entry, and Document stays null when parsing only validates.
        /// </summary>
        private sealed class Parsed
        {
            public string Token;
            public System.Collections.Generic.List<string> UniqueIds;
            public Document Document;
        }
    }

    internal static class ZentanorModuleBuildInfo
    {
        /// <summary>
        /// Identifies the module, its command and the entry type to the host.
        /// </summary>
        public const string ModuleId = "zoom-selection";
        public const string Release = "0.2.0";
        public const string RuntimeFamily = "net8";
        public const string SurfaceSchemaSha256 = "AA16ABDDA9D58D68F975BE2CF1FBF75A126EC59FD35C3481574A1F7F334461A1";
        public const int RevitYear = 2026;
        public const string CommandId = "zoom-selection";
        public const string EntryType = "Rocks.ArrayFamilyByPath.ZoomSelectionCommand";
    }
}

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Display strings for the tool, with DialogTitle composed from ToolName at compile time.
    /// </summary>
    internal static class ZoomSelectionToolInfo
    {
        public const string TaskNumber = "06";
        public const string ToolName = "Zoom Selection";
        public const string DialogTitle = "ZENTANOR | " + ToolName;
        public const string Version = "0.2.0";
    }
}
