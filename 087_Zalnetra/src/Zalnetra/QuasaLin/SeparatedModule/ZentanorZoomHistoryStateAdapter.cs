/*
 * Converts the zoom tool's per-document selection history to and from a versioned binary payload,
 * so that a module host can carry it between sessions. Export and Apply reach the history through
 * reflection on private members of ZoomSelectionHistory. They swap each Revit document for a
 * string token from the host's identity service. Parse is the only reader. Validate calls it
 * without identities, so it checks structure only. Apply passes identities, so every token must
 * resolve to a live document. Apply replaces the whole history, so a payload with no rows empties
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Zalnetra.QuasaLin.Modules;
using Rocks.ArrayFamilyByPath;

namespace Zalnetra.QuasaLin.SeparatedModule
{
    // Zoom keeps Revit object references; module sessions cache only identity tokens.
    internal static class ZentanorZoomHistoryStateAdapter
    {
        /// <summary>
        /// Caps shared by the writer and the reader. MaximumStringBytes is 65,536 bytes of UTF-8,
        /// not characters.
        /// </summary>
        private const int MaximumDocuments = 128;
        private const int MaximumIds = 4096;
        private const int MaximumStringBytes = 64 * 1024;

        // Snapshot + LastNonEmpty are nested/non-public in ZoomSelectionHistory.
        public static byte[] Export(IZentanorModuleHostV1 host)
        {
            IZentanorSessionObjectIdentityV1 identities = RequiredIdentities(host);
            IDictionary history = RequiredHistory();
            // The cap counts every entry, including the ones the loop below skips, so 129 entries
            // fail even if most of them are closed documents.
            if (history.Count > MaximumDocuments)
            {
                throw new InvalidDataException("Zoom history contains too many documents.");
            }

            List<Parsed> rows = new List<Parsed>();
            foreach (DictionaryEntry entry in history)
            {
                // Keys that are not live documents are dropped silently instead of failing the
                // export.
                Document document = entry.Key as Document;
                if (document == null || !document.IsValidObject)
                {
                    continue;
                }

                List<string> ids = RequiredLastNonEmpty(entry.Value);
                if (ids.Count > MaximumIds)
                {
                    throw new InvalidDataException("Zoom history contains too many element identities.");
                }

                rows.Add(new Parsed
                {
                    Token = identities.GetOrCreateToken(document),
                    UniqueIds = new List<string>(ids),
                });
            }

            // Ordinal order by token makes the output independent of the dictionary's enumeration
            // order, so the same history always gives the same bytes.
            rows.Sort(delegate(Parsed left, Parsed right)
            {
                return string.CompareOrdinal(left.Token, right.Token);
            });
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output, Encoding.UTF8))
            {
                // The layout is a version byte 1, then an Int32 row count, then for each row a
                // token, an Int32 id count and the ids. BinaryWriter writes each Int32 as four
                // little-endian bytes. For example, one row with token "t" and id "a" takes
                // 1+4+(4+1)+4+(4+1) = 19 bytes.
                writer.Write((byte)1);
                writer.Write(rows.Count);
                foreach (Parsed row in rows)
                {
                    WriteString(writer, row.Token);
                    writer.Write(row.UniqueIds.Count);
                    foreach (string id in row.UniqueIds)
                    {
                        WriteString(writer, id);
                    }
                }

                writer.Flush();
                return output.ToArray();
            }
        }

        public static void Validate(byte[] payload)
        {
            // Null identities skip document resolution, so a payload whose documents have closed
            // still passes here but fails in Apply.
            Parse(payload, null);
        }

        public static void Apply(byte[] payload, IZentanorModuleHostV1 host)
        {
            IZentanorSessionObjectIdentityV1 identities = RequiredIdentities(host);
            List<Parsed> rows = Parse(payload, identities);
            IDictionary history = RequiredHistory();
            Type snapshotType = typeof(ZoomSelectionHistory).GetNestedType(
                "Snapshot",
                BindingFlags.NonPublic);
            if (snapshotType == null)
            {
                throw new TypeLoadException("ZoomSelectionHistory.Snapshot");
            }

            // Every snapshot is built before the history is touched, so a parse failure or a
            // missing Snapshot type or field leaves the current history as it was.
            List<DictionaryEntry> replacement = new List<DictionaryEntry>();
            foreach (Parsed row in rows)
            {
                // The second argument lets Activator use a non-public parameterless constructor.
                object snapshot = Activator.CreateInstance(snapshotType, true);
                FieldInfo field = snapshotType.GetField(
                    "LastNonEmpty",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                {
                    throw new MissingFieldException(snapshotType.FullName, "LastNonEmpty");
                }

                // Each snapshot gets its own copy of the parsed list instead of sharing the row's
                // list.
                field.SetValue(snapshot, new List<string>(row.UniqueIds));
                replacement.Add(new DictionaryEntry(row.Document, snapshot));
            }

            // Clear and then Add replaces the entries wholesale, so documents that are absent from
            // the payload lose their history.
            history.Clear();
            foreach (DictionaryEntry entry in replacement)
            {
                history.Add(entry.Key, entry.Value);
            }
        }

        private static List<Parsed> Parse(
            byte[] payload,
            IZentanorSessionObjectIdentityV1 identities)
        {
            if (payload == null)
            {
                throw new InvalidDataException("Zoom history payload is missing.");
            }

            List<Parsed> rows = new List<Parsed>();
            // Tokens already read, compared ordinally. A repeated token would map two rows to the
            // same document, so it is rejected below.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            using (MemoryStream input = new MemoryStream(payload, false))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
            {
                // An empty payload fails here with EndOfStreamException from ReadByte, not with
                // InvalidDataException.
                if (reader.ReadByte() != (byte)1)
                {
                    throw new InvalidDataException("Zoom history schema is unsupported.");
                }

                int documents = ReadCount(
                    reader,
                    MaximumDocuments,
                    "document");
                for (int index = 0; index < documents; index++)
                {
                    string token = ReadString(reader);
                    if (string.IsNullOrEmpty(token) || !seen.Add(token))
                    {
                        throw new InvalidDataException(
                            "Zoom history token is invalid or duplicated.");
                    }

                    int count = ReadCount(
                        reader,
                        MaximumIds,
                        "identity");
                    List<string> ids = new List<string>(count);
                    for (int item = 0; item < count; item++)
                    {
                        string id = ReadString(reader);
                        // Every identity must be non-empty. Ids may repeat within a row.
                        if (string.IsNullOrEmpty(id))
                        {
                            throw new InvalidDataException(
                                "Zoom element identity is empty.");
                        }

                        ids.Add(id);
                    }

                    Document document = null;
                    // Only Apply supplies identities. When Validate calls this, Document stays
                    // null on every row.
                    if (identities != null)
                    {
                        document = identities.Resolve(token) as Document;
                        if (document == null || !document.IsValidObject)
                        {
                            throw new InvalidDataException(
                                "Zoom history document is no longer available.");
                        }
                    }

                    rows.Add(new Parsed
                    {
                        Token = token,
                        UniqueIds = ids,
                        Document = document,
                    });
                }

                // Rejects any bytes left after the last row, so a payload with extra data appended
                // fails instead of being read in part.
                if (input.Position != input.Length)
                {
                    throw new InvalidDataException(
                        "Zoom history contains trailing data.");
                }
            }

            return rows;
        }

        private static IZentanorSessionObjectIdentityV1 RequiredIdentities(
            IZentanorModuleHostV1 host)
        {
            if (host == null)
            {
                throw new InvalidOperationException(
                    "The module host is unavailable.");
            }

            // The service is looked up by name and version 1. A missing service and a service of
            // another type both come out null and are reported the same way.
            IZentanorSessionObjectIdentityV1 identities =
                host.GetService(
                    "zentanor.session-object-identity.v1",
                    1) as IZentanorSessionObjectIdentityV1;
            if (identities == null)
            {
                throw new InvalidOperationException(
                    "The process-session identity service is unavailable.");
            }

            return identities;
        }

        private static IDictionary RequiredHistory()
        {
            // History is a static field, so GetValue takes null as its target. A renamed field and
            // a value that is not an IDictionary both throw MissingFieldException.
            FieldInfo field = typeof(ZoomSelectionHistory).GetField(
                "History",
                BindingFlags.Static | BindingFlags.NonPublic);
            IDictionary result = field == null
                ? null
                : field.GetValue(null) as IDictionary;
            if (result == null)
            {
                throw new MissingFieldException(
                    typeof(ZoomSelectionHistory).FullName,
                    "History");
            }

            return result;
        }

        private static List<string> RequiredLastNonEmpty(object snapshot)
        {
            if (snapshot == null)
            {
                throw new InvalidDataException("Zoom history snapshot is null.");
            }

            FieldInfo field = snapshot.GetType().GetField(
                "LastNonEmpty",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The field must hold a List<string>. A null value or a value of another type is
            // reported as a missing field.
            List<string> result = field == null
                ? null
                : field.GetValue(snapshot) as List<string>;
            if (result == null)
            {
                throw new MissingFieldException(
                    snapshot.GetType().FullName,
                    "LastNonEmpty");
            }

            return result;
        }

        private static int ReadCount(
            BinaryReader reader,
            int maximum,
            string field)
        {
            int value = reader.ReadInt32();
            // Negative counts and counts above the cap are rejected before Parse uses the value as
            // a list capacity or loop bound.
            if (value < 0 || value > maximum)
            {
                throw new InvalidDataException(
                    "Invalid Zoom " + field + " count.");
            }

            return value;
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            // Null is written as an empty string. The limit applies to encoded bytes, so 30,000
            // three-byte characters (90,000 bytes) are rejected.
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length > MaximumStringBytes)
            {
                throw new InvalidDataException(
                    "Zoom history string is too long.");
            }

            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadString(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > MaximumStringBytes)
            {
                throw new InvalidDataException(
                    "Zoom history string length is invalid.");
            }

            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
            // length check turns a truncated payload into EndOfStreamException.
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }

            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Row type shared by Export and Parse. Document is set only when Parse resolves tokens, so
        /// it stays null on export.
        /// </summary>
        private sealed class Parsed
        {
            public string Token;
            public List<string> UniqueIds;
            public Document Document;
        }
    }
}
