/*
 * Unpacks a pinned component bundle into a cache directory named after the bundle's digest and
 * returns that directory's path. The whole bundle file must match a hard-coded SHA-256 before any
 * record is parsed. ReadEntries then checks the header, record count, paths, per-file lengths and
 * total against the same pins, and yields Entry records whose offsets point back into the
 * still-open stream. An existing digest directory is only re-verified by VerifyTree. Otherwise
 * files are extracted into a random staging directory, each is verified, the tree is checked and
 * the stage is moved into place. Ordinary rejects reparse points along each path, and CleanupOwned
 * removes what the failed run created.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnetra.PdfPro
{
    internal static class PdfProBundledComponent
    {
        internal const string AssetName = "PdfPro.component";
        /// <summary>
        /// Fixed ASCII header every bundle must begin with; ReadEntries compares it byte by byte.
        /// </summary>
        private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("ZENTANOR-PDF-COMPONENT/1\n");
        /// <summary>
        /// Strict UTF-8 with no BOM: invalid byte sequences in a record path throw instead of being
        /// replaced, so a malformed path cannot decode to some other valid name.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Bounds applied by ResolvePinned and ReadEntries: at most 256 records, 1 to 512 encoded
        /// bytes per path, 16 MiB per file and 64 MiB of file content in total.
        /// </summary>
        private const int MaximumEntries = 256;
        private const int MaximumPathBytes = 512;
        private const long MaximumFileBytes = 16 * 1024 * 1024L;
        private const long MaximumTotalBytes = 64 * 1024 * 1024L;
        /// <summary>
        /// Uses a fixed cache root under the user's local application data folder.
        /// </summary>
        internal static string Resolve(string asset)
        {
            return Resolve(asset, System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "ZENTANOR", "ComponentCache"));
        }
        /// <summary>
        /// Pins the expected bundle digest, the record count (234) and the total content bytes;
        /// with a null fault callback nothing runs between extracted files.
        /// </summary>
        internal static string Resolve(string asset, string cacheRoot)
        {
            return ResolvePinned(asset, cacheRoot,
                "97738724B280161692DD021D85482209F974AC43CF24D113E5473B169C64C475",
                234, 41323956L, null);
        }
        /// <summary>
        /// The count and total pins must agree exactly with the bundle's own header and records,
        /// not just stay under the limits. The fault callback, when given, runs after each file is
        /// extracted and verified; an exception from it aborts the run and triggers cleanup.
        /// </summary>
        private static string ResolvePinned(string asset, string cacheRoot,
            string expectedHash, int count, long total,
            Action<string> fault)
        {
            // Rejects malformed pins before any file is touched; expectedHash must be 64 hex
            // digits in either case.
            if (!IsHash(expectedHash) || count < 1 || count > MaximumEntries || total < 1 || total > MaximumTotalBytes) throw Invalid("Invalid component pins.");
            // Full paths let Ordinary walk real absolute ancestors and give Within a stable prefix
            // to compare against.
            asset = System.IO.Path.GetFullPath(asset);
            cacheRoot = System.IO.Path.GetFullPath(cacheRoot);
            Ordinary(asset);
            // FileShare.Read blocks other writers while the file is open, so the bytes extracted
            // later are the same bytes that were hashed.
            using (var input = new System.IO.FileStream(asset, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                // The minimum is the header plus its 4-byte count. The maximum allows 64 MiB of
                // content plus 256 KiB of record headers: 256 records of at most 4 + 512 + 8 + 32
                // = 556 bytes need 142336 bytes, which fits.
                if (input.Length < Magic.Length + 4 || input.Length > MaximumTotalBytes + 262144L)
                    throw Invalid("Component bundle size exceeds bounds.");
                string actual;
                using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
                    actual = Hex(hash.ComputeHash(input));
                // Hex yields upper-case digits, so the pin is upper-cased to match.
                if (actual != expectedHash.ToUpperInvariant()) throw Invalid("Component bundle digest mismatch.");
                // ComputeHash read to the end; parsing must restart at the header.
                input.Position = 0;
                var entries = ReadEntries(input, count, total);
                CreateOrdinary(cacheRoot);
                // The directory name is the lower-case digest, so a changed bundle always maps to
                // a different directory.
                string target = System.IO.Path.Combine(cacheRoot, expectedHash.ToLowerInvariant());
                Ordinary(target);
                // A plain file with the digest name cannot be used as the cache and is not
                // removed.
                if (System.IO.File.Exists(target)) throw Invalid("Component cache target is a file.");
                // An existing directory is reused only if VerifyTree finds exactly the pinned
                // files with matching content and nothing else; otherwise it throws and the
                // directory is left alone.
                if (System.IO.Directory.Exists(target)) { VerifyTree(target, entries); return target; }
                // Staging inside the cache root keeps the later Directory.Move on the same volume.
                string stage = System.IO.Path.Combine(cacheRoot, ".stage-" + Guid.NewGuid().ToString("N"));
                if (System.IO.File.Exists(stage) || System.IO.Directory.Exists(stage)) throw Invalid("Staging target already exists.");
                System.IO.Directory.CreateDirectory(stage);
                Ordinary(stage);
                // Only paths this run created go into these lists. The stage is listed first so
                // the reverse walk in CleanupOwned removes it last.
                var ownedFiles = new List<string>();
                var ownedDirectories = new List<string> { stage };
                try
                {
                    if (System.IO.Directory.GetFileSystemEntries(stage).Length != 0) throw Invalid("Staging target is not empty.");
                    foreach (Entry entry in entries)
                    {
                        // Within re-checks the relative path and maps it below the stage.
                        string output = Within(stage, entry.Path);
                        // Creates any missing parent directories of this file, outermost first,
                        // and records each new one as owned.
                        CreateOwnedDirectories(stage, System.IO.Path.GetDirectoryName(output), ownedDirectories);
                        Ordinary(output);
                        // Seek to the content offset that ReadEntries recorded for this record.
                        input.Position = entry.Offset;
                        // CreateNew fails if the file already exists, so nothing is overwritten.
                        // The path is recorded only after the open succeeds, so cleanup never
                        // deletes a file this run did not create.
                        using (var file = new System.IO.FileStream(output, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None))
                        { ownedFiles.Add(output); CopyExact(input, file, entry.Length); }
                        VerifyFile(output, entry);
                        if (fault != null) fault(entry.Path);
                    }
                    // Rechecks the finished stage as a whole, which also rejects any extra item.
                    VerifyTree(stage, entries);
                    Ordinary(cacheRoot);
                    Ordinary(target);
                    // If the move fails because another run has already placed the target, that
                    // target is accepted once VerifyTree passes; any other IOException is
                    // rethrown.
                    try { System.IO.Directory.Move(stage, target); }
                    catch (System.IO.IOException) { if (!System.IO.Directory.Exists(target)) throw; VerifyTree(target, entries); }
                    // The final check runs against the directory actually returned.
                    VerifyTree(target, entries);
                    return target;
                }
                finally { CleanupOwned(stage, ownedFiles, ownedDirectories); }
            }
        }
        /// <summary>
        /// Offset is the content's byte position in the bundle stream; Hash is the raw 32-byte
        /// SHA-256 of the content.
        /// </summary>
        private sealed class Entry { internal string Path; internal long Length; internal long Offset; internal byte[] Hash; }
        /// <summary>
        /// Record layout after the header: Int32 path length, UTF-8 path bytes, Int64 content
        /// length, 32-byte SHA-256, then the content itself. BinaryReader reads the integers
        /// little-endian. Content is skipped here and copied later using the recorded offsets.
        /// </summary>
        private static List<Entry> ReadEntries(System.IO.FileStream input, int count, long total)
        {
            var entries = new List<Entry>();
            // Name sets ignore case, as Windows file names do. For example, "A/b.txt" sorts before
            // "a/B.txt" by ordinal order, yet the second is still rejected as a duplicate.
            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // leaveOpen keeps input usable for extraction after the reader is disposed.
            using (var reader = new System.IO.BinaryReader(input, Utf8, true))
            {
                byte[] magic = Exact(reader, Magic.Length);
                for (int i = 0; i < Magic.Length; i++) if (magic[i] != Magic[i]) throw Invalid("Invalid component bundle header.");
                if (reader.ReadInt32() != count) throw Invalid("Component entry count differs from the signed pins.");
                long declared = 0; string previous = null;
                for (int i = 0; i < count; i++)
                {
                    int pathBytes = reader.ReadInt32();
                    if (pathBytes < 1 || pathBytes > MaximumPathBytes) throw Invalid("Invalid component path length.");
                    string path = Utf8.GetString(Exact(reader, pathBytes));
                    Canonical(path);
                    // Paths must be strictly ascending by ordinal order, which also rejects exact
                    // repeats, so each file set has a single valid encoding.
                    if (previous != null && StringComparer.Ordinal.Compare(previous, path) >= 0) throw Invalid("Noncanonical component record order.");
                    previous = path;
                    // A file may not repeat an earlier file or sit where an earlier path implies a
                    // directory.
                    if (!files.Add(path) || directories.Contains(path)) throw Invalid("Duplicate or overlapping component path.");
                    // Registers every ancestor as a directory. "x/y/z.dll" adds "x/y" and "x". An
                    // earlier file named "x" makes this record fail at the collision check, and
                    // the ordering rule places such a file first.
                    string parent = path;
                    while (parent.IndexOf('/') >= 0)
                    {
                        parent = parent.Substring(0, parent.LastIndexOf('/'));
                        if (files.Contains(parent)) throw Invalid("File/directory component collision.");
                        directories.Add(parent);
                    }
                    long length = reader.ReadInt64();
                    // Writing the sum test as declared > total - length avoids overflow. With
                    // total 100, declared 90 and length 20, 90 > 80 rejects the record.
                    if (length < 0 || length > MaximumFileBytes || declared > total - length) throw Invalid("Component file/total size exceeds bounds.");
                    declared += length;
                    byte[] hash = Exact(reader, 32);
                    // Content must fit in what remains of the stream before its offset is
                    // accepted.
                    if (length > input.Length - input.Position) throw Invalid("Truncated component record.");
                    entries.Add(new Entry { Path = path, Length = length, Hash = hash, Offset = input.Position });
                    input.Position += length;
                }
                // Declared lengths must add up to the pinned total, and the last record must end
                // exactly at end of file.
                if (declared != total || input.Position != input.Length) throw Invalid("Incomplete component set or trailing bytes.");
            }
            return entries;
        }
        /// <summary>
        /// A path must be relative with forward slashes only, contain printable ASCII excluding
        /// Windows-reserved characters, and have no empty, dot, trailing-dot, trailing-space or
        /// device-named segment.
        /// </summary>
        private static void Canonical(string path)
        {
            if (path.Length == 0 || path[0] == '/' || path.IndexOf('\\') >= 0) throw Invalid("Invalid component relative path.");
            // Allowing only ASCII also means each UTF-8 byte decodes to one char.
            foreach (char c in path) if (c < 0x20 || c > 0x7e || ":*?\"<>|".IndexOf(c) >= 0) throw Invalid("Invalid component path character.");
            foreach (string segment in path.Split('/'))
            {
                // Empty segments come from "//" or a trailing slash. Windows drops trailing dots
                // and spaces, so such names could map onto other names.
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal)) throw Invalid("Invalid component path segment.");
                // Device names are matched on the part before the first dot, so "nul.txt" gives
                // stem "NUL" and is rejected. "COM1" and "LPT9" are rejected; "COMX" passes
                // because its fourth character is not a digit.
                string stem = segment.Split('.')[0].ToUpperInvariant();
                if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" || stem == "CONIN$" || stem == "CONOUT$" || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] >= '0' && stem[3] <= '9')) throw Invalid("Device component path rejected.");
            }
        }
        private static string Within(string root, string relative)
        {
            Canonical(relative);
            string output = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            // Appending a separator to the root means "C:\stageX\f" is not accepted as lying
            // inside "C:\stage".
            if (!output.StartsWith(root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw Invalid("Component path escapes root.");
            return output;
        }
        /// <summary>
        /// Walks from the full path up through every ancestor and throws on any reparse point.
        /// Components that do not exist yet are skipped, so it can run before files or folders are
        /// created.
        /// </summary>
        private static void Ordinary(string path)
        {
            for (string parent = System.IO.Path.GetFullPath(path); !string.IsNullOrEmpty(parent); parent = System.IO.Path.GetDirectoryName(parent))
            {
                try { if ((System.IO.File.GetAttributes(parent) & System.IO.FileAttributes.ReparsePoint) != 0) throw Invalid("Redirected component/cache path rejected."); }
                catch (System.IO.FileNotFoundException) { }
                catch (System.IO.DirectoryNotFoundException) { }
                // Ends the walk at a component that is its own parent.
                if (System.IO.Path.GetDirectoryName(parent) == parent) break;
            }
        }
        /// <summary>
        /// Checks the path before creation and again after it.
        /// </summary>
        private static void CreateOrdinary(string path)
        { Ordinary(path); System.IO.Directory.CreateDirectory(path); Ordinary(path); }
        /// <summary>
        /// Recurses up to root first, so directories are created outermost first. Only those this
        /// call creates are added to owned, so existing ones are never removed by cleanup.
        /// </summary>
        private static void CreateOwnedDirectories(string root, string directory, List<string> owned)
        {
            if (directory == root) return;
            CreateOwnedDirectories(root, System.IO.Path.GetDirectoryName(directory), owned);
            Ordinary(directory);
            if (!System.IO.Directory.Exists(directory)) { System.IO.Directory.CreateDirectory(directory); owned.Add(directory); }
            Ordinary(directory);
        }
        /// <summary>
        /// Builds the expected file map and implied directory set, then walks the tree depth-first
        /// with a stack. Each directory must be implied and each file must be a pinned entry with
        /// matching content. Names are unique, so counting verified files equal to entries.Count
        /// proves none are missing.
        /// </summary>
        private static void VerifyTree(string root, List<Entry> entries)
        {
            Ordinary(root);
            var expected = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entry entry in entries)
            {
                expected.Add(entry.Path, entry);
                string parent = entry.Path;
                while (parent.IndexOf('/') >= 0) { parent = parent.Substring(0, parent.LastIndexOf('/')); directories.Add(parent); }
            }
            var pending = new Stack<string>(); pending.Push(root); int seen = 0;
            while (pending.Count != 0)
            {
                string directory = pending.Pop(); Ordinary(directory);
                foreach (string item in System.IO.Directory.GetFileSystemEntries(directory))
                {
                    Ordinary(item);
                    // Strips the root and its separator and switches to forward slashes to match
                    // the record paths.
                    string rel = item.Substring(root.Length + 1).Replace('\\', '/');
                    if (System.IO.Directory.Exists(item)) { if (!directories.Contains(rel)) throw Invalid("Unexpected component cache directory."); pending.Push(item); continue; }
                    Entry entry;
                    if (!expected.TryGetValue(rel, out entry)) throw Invalid("Unexpected component cache file.");
                    VerifyFile(item, entry); seen++;
                }
            }
            if (seen != entries.Count) throw Invalid("Component cache is incomplete.");
        }
        /// <summary>
        /// Reopens the written file and compares its length and SHA-256 with the record.
        /// </summary>
        private static void VerifyFile(string path, Entry entry)
        {
            Ordinary(path);
            using (var input = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
                if (input.Length != entry.Length || Hex(hash.ComputeHash(input)) != Hex(entry.Hash)) throw Invalid("Component file length/digest mismatch: " + entry.Path);
        }
        /// <summary>
        /// Reverse order deletes files first and inner directories before their parents. A
        /// directory is removed only when empty. IO and access errors are swallowed so cleanup does
        /// not replace the exception that caused it.
        /// </summary>
        private static void CleanupOwned(string stage, List<string> files, List<string> directories)
        {
            // After a successful move the stage no longer exists, so there is nothing to clean.
            if (!System.IO.Directory.Exists(stage)) return;
            try
            {
                Ordinary(stage);
                for (int i = files.Count - 1; i >= 0; i--)
                {
                    Ordinary(files[i]);
                    if (System.IO.File.Exists(files[i])) System.IO.File.Delete(files[i]);
                }
                for (int i = directories.Count - 1; i >= 0; i--)
                {
                    Ordinary(directories[i]);
                    if (System.IO.Directory.Exists(directories[i]) && System.IO.Directory.GetFileSystemEntries(directories[i]).Length == 0)
                        System.IO.Directory.Delete(directories[i], false);
                }
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Copies exactly length bytes in chunks of up to 64 KiB; a stream that ends early throws.
        /// </summary>
        private static void CopyExact(System.IO.Stream input, System.IO.Stream output, long length)
        {
            byte[] buffer = new byte[64 * 1024];
            while (length > 0)
            {
                int chunk = input.Read(buffer, 0, (int)Math.Min(length, buffer.Length));
                if (chunk <= 0) throw Invalid("Truncated component content.");
                output.Write(buffer, 0, chunk);
                length -= chunk;
            }
        }
        /// <summary>
        /// ReadBytes returns fewer bytes at end of stream; this turns that into an error.
        /// </summary>
        private static byte[] Exact(System.IO.BinaryReader reader, int length)
        {
            byte[] value = reader.ReadBytes(length); if (value.Length != length) throw Invalid("Truncated component header."); return value;
        }
        private static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if (!System.Uri.IsHexDigit(c)) return false;
            return true;
        }
        /// <summary>
        /// Upper-case hex with the separators removed.
        /// </summary>
        private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }
        private static System.IO.InvalidDataException Invalid(string message) { return new System.IO.InvalidDataException(message); }
    }
}
