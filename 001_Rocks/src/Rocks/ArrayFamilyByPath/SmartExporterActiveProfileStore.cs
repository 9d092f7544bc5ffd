/*
 * Remembers, per document key, which profile file is the active one and its fingerprint, keeping
 * one small versioned JSON record per key in a per-user folder. EnsureTracked reads the current
 * record through TryGet. It asks the profile store for a fingerprint only when the path differs,
 * then writes through TrySet. Readers and writers both find the file through GetRegistrationPath,
 * so a key always maps to the same hashed file name. Reads do not throw: a missing, unreadable,
 * malformed or wrong-version record comes back as false.
 */
#nullable disable
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Path holds the full path that TrySet stored. Fingerprint is never null when TryGet returns
    /// it.
    /// </summary>
    internal sealed class SmartExporterActiveProfileRegistration
    {
        public string Path { get; set; }
        public string Fingerprint { get; set; }
    }

    /// <summary>
    /// Local per-user memory of the profile authorised for a model.
    /// </summary>
    internal static class SmartExporterActiveProfileStore
    {
        /// <summary>
        /// TryGet treats any record whose Version differs from this value as absent, so changing it
        /// drops every existing registration.
        /// </summary>
        private const int CurrentVersion = 1;

        /// <summary>
        /// When this is not blank it replaces the application-data root. It goes through
        /// GetFullPath, so a relative override resolves against the process working directory.
        /// </summary>
        internal static string RootOverride { get; set; }

        /// <summary>
        /// Returns false with a null registration for a missing file, any I/O or deserialization
        /// exception, a version mismatch, or a blank profile path.
        /// </summary>
        public static bool TryGet(
            string documentKey,
            out SmartExporterActiveProfileRegistration registration)
        {
            registration = null;
            try
            {
                string path = GetRegistrationPath(documentKey);
                if (!File.Exists(path))
                {
                    return false;
                }

                ActiveProfileRecord record;
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ActiveProfileRecord));
                // Opened read-only with FileShare.Read and without SyncRoot. TrySet writes to a
                // separately named temporary file first, so this never opens that file while it is
                // half written.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    record = serializer.ReadObject(stream) as ActiveProfileRecord;
                }

                if (record == null || record.Version != CurrentVersion || string.IsNullOrWhiteSpace(record.ProfilePath))
                {
                    return false;
                }

                registration = new SmartExporterActiveProfileRegistration
                {
                    Path = record.ProfilePath,
                    Fingerprint = record.Fingerprint ?? string.Empty
                };
                return true;
            }
            catch
            {
                registration = null;
                return false;
            }
        }

        /// <summary>
        /// Registers an existing profile for the document unless it is already
        /// the registered one.
        /// </summary>
        public static bool EnsureTracked(string documentKey, string profilePath)
        {
            // Normalising first makes the comparison below match what TrySet stores, so a relative
            // and an absolute spelling of the same file count as equal; the comparison also
            // ignores case.
            if (string.IsNullOrWhiteSpace(profilePath)) return false;
            string path = System.IO.Path.GetFullPath(profilePath);
            SmartExporterActiveProfileRegistration current;
            // When the path is already registered this returns true without recomputing or
            // comparing the fingerprint, so a file changed in place keeps its old stored
            // fingerprint.
            if (TryGet(documentKey, out current) &&
                string.Equals(current.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string fingerprint;
            // A fingerprint is required before anything is written. If none can be produced, the
            // existing registration is left untouched.
            if (!SmartExporterProfileStore.TryGetFingerprint(path, out fingerprint))
            {
                return false;
            }

            return TrySet(documentKey, path, fingerprint);
        }

        public static bool TrySet(string documentKey, string profilePath, string fingerprint)
        {
            // A blank key is refused here, although GetRegistrationPath could still hash it.
            if (string.IsNullOrWhiteSpace(documentKey) || string.IsNullOrWhiteSpace(profilePath))
            {
                return false;
            }

            // Serialises writers inside this process only.
            lock (SyncRoot)
            {
                try
                {
                    string target = GetRegistrationPath(documentKey);
                    // Creates the folder on the first write for any key. It does nothing when the
                    // folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    ActiveProfileRecord record = new ActiveProfileRecord
                    {
                        Version = CurrentVersion,
                        ProfilePath = Path.GetFullPath(profilePath),
                        Fingerprint = fingerprint ?? string.Empty
                    };
                    // The temporary file sits beside the target as "<hash>.json.<32 hex
                    // digits>.tmp", so the later replace or move stays inside one directory. The
                    // fresh GUID, together with CreateNew, keeps it from reusing another write's
                    // temporary file.
                    string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ActiveProfileRecord));
                        using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            serializer.WriteObject(stream, record);
                            // Flush(true) pushes the bytes to disk before the file is published
                            // under the target name.
                            stream.Flush(true);
                        }

                        // File.Replace needs an existing destination, so the first write for a key
                        // uses Move instead.
                        if (File.Exists(target))
                        {
                            File.Replace(temporary, target, null);
                        }
                        else
                        {
                            File.Move(temporary, target);
                        }
                    }
                    finally
                    {
                        // After a successful replace or move the temporary file is gone. It
                        // remains only when serialising or publishing threw.
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                    return true;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Data contract for the file on disk. Each member's Order fixes its position in the
        /// written JSON.
        /// </summary>
        [DataContract]
        private sealed class ActiveProfileRecord
        {
            [DataMember(Order = 1)] public int Version { get; set; }
            [DataMember(Order = 2)] public string ProfilePath { get; set; }
            [DataMember(Order = 3)] public string Fingerprint { get; set; }
        }

        /// <summary>
        /// A key maps to "&lt;root&gt;\&lt;64 lowercase hex characters&gt;.json", and the same key
        /// always gives the same name.
        /// </summary>
        internal static string GetRegistrationPath(string documentKey)
        {
            string root = string.IsNullOrWhiteSpace(RootOverride)
                ? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ZALNETRA", "RevitToolbar", "SmartExporter", "active-profiles")
                : Path.GetFullPath(RootOverride);
            return Path.Combine(root, ComputeKeyHash(documentKey) + ".json");
        }

        /// <summary>
        /// Writes the SHA-256 of the UTF-8 bytes as two lowercase hex digits per byte, so 32 bytes
        /// give a 64-character name. A null value is hashed as an empty string instead of throwing.
        /// </summary>
        private static string ComputeKeyHash(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash) builder.Append(item.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Taken by every TrySet call; TryGet never takes it.
        /// </summary>
        private static readonly object SyncRoot = new object();
    }
}
