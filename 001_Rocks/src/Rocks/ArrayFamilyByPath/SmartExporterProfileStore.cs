/*
 * Saves and loads export settings as standalone JSON profile files on disk. Every write goes to a
 * temporary sibling file that is then swapped into place. TrySaveActive adds an optimistic
 * concurrency check: the caller passes the SHA-256 fingerprint it last recorded, and the file is
 * only overwritten while its current hash still matches. TryGetFingerprint produces those
 * fingerprints. Load rejects content that fails basic validation, and the Try methods turn
 * exceptions into a false result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>Portable JSON export profile files.</summary>
    internal static class SmartExporterProfileStore
    {
        public const string FileExtension = ".zentanor-export.json";

        /// <summary>
        /// The path is made absolute before writing so WriteProfile can always derive a parent
        /// folder from it. A relative path resolves against the process's current directory.
        /// </summary>
        public static void Save(string path, SmartExporterSessionState state)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose a profile file path.", "path");
            if (state == null) throw new ArgumentNullException("state");
            WriteProfile(Path.GetFullPath(path), state);
        }

        /// <summary>
        /// Every failure inside Load, including a missing file, malformed JSON, an unsupported
        /// version or failed validation, is swallowed here and reported as false with a null state.
        /// </summary>
        public static bool TryLoad(string path, out SmartExporterSessionState state)
        {
            state = null;
            try
            {
                state = Load(path);
                return state != null;
            }
            catch
            {
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Conflict and error are kept apart. A fingerprint mismatch returns false with conflict
        /// true and error null. Any exception, including an ArgumentNullException from a null state
        /// during serialization, returns false with error set and conflict false. On success,
        /// newFingerprint holds the hash the caller must store for its next call.
        /// </summary>
        public static bool TrySaveActive(
            string path,
            SmartExporterSessionState state,
            string expectedFingerprint,
            out string newFingerprint,
            out bool conflict,
            out Exception error)
        {
            newFingerprint = string.Empty;
            conflict = false;
            error = null;
            try
            {
                string fullPath = Path.GetFullPath(path);
                string currentFingerprint;
                // A file that cannot be opened throws here. The catch below then reports it
                // through error, not as a conflict.
                if (!TryGetFingerprint(fullPath, out currentFingerprint))
                    throw new FileNotFoundException("The active BRIVOTO Exporter profile is no longer available.", fullPath);
                // A blank expected fingerprint counts as a conflict, so a file the caller never
                // fingerprinted is not overwritten.
                if (string.IsNullOrWhiteSpace(expectedFingerprint)
                    || !string.Equals(currentFingerprint, expectedFingerprint, StringComparison.Ordinal))
                {
                    conflict = true;
                    return false;
                }
                string serialized = SmartExporterSettingsCodec.SerializeProfileState(state);
                // When the file already holds exactly this JSON, nothing is written and the
                // fingerprint stays the same. ReadAllText drops a UTF-8 byte order mark, and
                // WriteProfile writes without one, so the two texts compare like for like.
                if (string.Equals(File.ReadAllText(fullPath, Encoding.UTF8), serialized, StringComparison.Ordinal))
                {
                    newFingerprint = currentFingerprint;
                    return true;
                }
                WriteProfile(fullPath, state);
                // The file is hashed again after the write so the returned fingerprint matches the
                // bytes now on disk.
                if (!TryGetFingerprint(fullPath, out newFingerprint))
                    throw new IOException("The active profile was written but could not be verified.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// The fingerprint is the SHA-256 of the raw file bytes as lowercase hex, always 64
        /// characters (32 bytes, two digits each). FileShare.Read lets other readers open the file
        /// at the same time. Any failure yields an empty string and false.
        /// </summary>
        internal static bool TryGetFingerprint(string path, out string fingerprint)
        {
            fingerprint = string.Empty;
            try
            {
                using (FileStream stream = new FileStream(
                    Path.GetFullPath(path),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read))
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder(hash.Length * 2);
                    foreach (byte value in hash)
                        builder.Append(value.ToString("x2"));
                    fingerprint = builder.ToString();
                    return true;
                }
            }
            catch
            {
                fingerprint = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Writes the full text to a temporary file in the same folder, then swaps it in with
        /// File.Replace if the target exists, or with File.Move if it does not. The finally block
        /// deletes the temporary file whenever it still exists, for example after a failed write or
        /// swap. A path with no parent folder, such as a drive root, throws before anything is
        /// written.
        /// </summary>
        private static void WriteProfile(string fullPath, SmartExporterSessionState state)
        {
            string directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidOperationException("The profile folder is not valid.");
            Directory.CreateDirectory(directory);
            // For example, C:\p\a.json becomes C:\p\a.json.<32 hex digits>.tmp. The GUID keeps
            // concurrent writers from colliding.
            string temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // UTF8Encoding(false) writes no byte order mark, so the file bytes are exactly the
                // UTF-8 form of the serialized text.
                File.WriteAllText(
                    temporaryPath,
                    SmartExporterSettingsCodec.SerializeProfileState(state),
                    new UTF8Encoding(false));
                if (File.Exists(fullPath))
                    File.Replace(temporaryPath, fullPath, null);
                else
                    File.Move(temporaryPath, fullPath);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// A profile is accepted only if it deserializes, has a non-blank naming template, and
        /// enables at least one of PDF or DWG export. The codec also throws SerializationException
        /// for a version outside its supported range.
        /// </summary>
        public static SmartExporterSessionState Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("The selected BRIVOTO Exporter profile was not found.", path);
            string json = File.ReadAllText(Path.GetFullPath(path), Encoding.UTF8);
            SmartExporterSessionState state = SmartExporterSettingsCodec.DeserializeState(json);
            if (state == null
                || string.IsNullOrWhiteSpace(state.NamingTemplate)
                || (!state.ExportPdf && !state.ExportDwg))
            {
                throw new InvalidDataException("The selected file is not a valid BRIVOTO Exporter profile.");
            }
            return state;
        }
    }
}
