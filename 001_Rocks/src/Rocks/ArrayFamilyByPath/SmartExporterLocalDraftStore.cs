/*
 * Saves and restores unsaved editor state per document key as a versioned JSON record in the
 * user's application-data folder, one file per key named by a SHA-256 hash. TrySave turns the
 * state into a string with SmartExporterSettingsCodec and stores that string inside the record. It
 * publishes the file through a write-then-rename step under a process-wide lock. TryLoad accepts
 * format versions 1 and 2 and rebuilds the state through the same codec. For version 1 it also
 * copies the selection and search text that were then kept beside the settings. Failures on either
 * side come back as false instead of exceptions.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Rocks.ArrayFamilyByPath
{
    /// <summary>
    /// Local per-user recovery store for unsaved editor work.
    /// </summary>
    internal static class SmartExporterLocalDraftStore
    {
        /// <summary>
        /// Version 2 keeps selection and search inside SettingsJson. TryLoad still reads version 1
        /// and rejects anything above this value.
        /// </summary>
        private const int CurrentVersion = 2;

        public static bool TryLoad(string documentKey, out SmartExporterSessionState state)
        {
            state = null;
            try
            {
                string path = GetDraftPath(documentKey);
                if (!File.Exists(path))
                {
                    return false;
                }

                LocalDraftRecord record;
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LocalDraftRecord));
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    record = serializer.ReadObject(stream) as LocalDraftRecord;
                }

                // Accepts only versions 1 to CurrentVersion with non-blank settings; for example,
                // version 0 or 3 returns false.
                if (record == null || record.Version < 1 || record.Version > CurrentVersion || string.IsNullOrWhiteSpace(record.SettingsJson))
                {
                    return false;
                }

                state = SmartExporterSettingsCodec.DeserializeState(record.SettingsJson);
                // For version 1, selected sheets and search text come from the record's own fields
                // and overwrite what the codec produced. A missing list becomes an empty one, and
                // a present list is copied.
                if (record.Version == 1)
                {
                    state.SelectedSheetUniqueIds = record.SelectedSheetUniqueIds == null
                        ? new List<string>()
                        : new List<string>(record.SelectedSheetUniqueIds);
                    state.SearchText = record.SearchText ?? string.Empty;
                }

                return true;
            }
            catch
            {
                // Clears any state assigned before the exception, so a false return always comes
                // with null.
                state = null;
                return false;
            }
        }

        public static bool TrySave(string documentKey, SmartExporterSessionState state)
        {
            if (string.IsNullOrWhiteSpace(documentKey) || state == null)
            {
                return false;
            }

            // Serialises saves inside this process only; TryLoad does not take this lock.
            lock (SyncRoot)
            {
                try
                {
                    string target = GetDraftPath(documentKey);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // The legacy fields are null, and with EmitDefaultValue = false they are left
                    // out of the JSON. SavedUtc uses the round-trip "o" format and is not read
                    // back by TryLoad.
                    LocalDraftRecord record = new LocalDraftRecord
                    {
                        Version = CurrentVersion,
                        SettingsJson = SmartExporterSettingsCodec.SerializeProjectState(state),
                        SelectedSheetUniqueIds = null,
                        SearchText = null,
                        SavedUtc = DateTime.UtcNow.ToString("o")
                    };

                    // Publish only a complete record. A crash during serialization
                    // therefore leaves the previous draft intact instead of leaving a
                    // truncated JSON file that would be rejected at next startup.
                    string temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(LocalDraftRecord));
                        using (FileStream stream = new FileStream(
                            temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            serializer.WriteObject(stream, record);
                            stream.Flush(true);
                        }

                        // File.Replace needs an existing destination, so the first save for a key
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
                        // The temporary file remains only when writing or publishing threw, so
                        // this deletes a failed attempt's leftover.
                        if (File.Exists(temporary))
                        {
                            File.Delete(temporary);
                        }
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        [DataContract]
        private sealed class LocalDraftRecord
        {
            [DataMember(Order = 1)] public int Version { get; set; }
            [DataMember(Order = 2)] public string SettingsJson { get; set; }
            /// <summary>
            /// Omitted when null, so only version 1 records carry these fields.
            /// </summary>
            [DataMember(Order = 3, EmitDefaultValue = false)] public List<string> SelectedSheetUniqueIds { get; set; }
            [DataMember(Order = 4, EmitDefaultValue = false)] public string SearchText { get; set; }
            [DataMember(Order = 5)] public string SavedUtc { get; set; }
        }

        /// <summary>
        /// Unlike the active-profile store, this path has no root override and always sits under
        /// the roaming application-data folder.
        /// </summary>
        internal static string GetDraftPath(string documentKey)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData,
                "ZALNETRA", "RevitToolbar", "SmartExporter", "drafts",
                ComputeKeyHash(documentKey) + ".json");
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes as 64 lowercase hex characters. A null key is hashed as an
        /// empty string.
        /// </summary>
        private static string ComputeKeyHash(string value)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                foreach (byte item in hash)
                {
                    builder.Append(item.ToString("x2"));
                }
                return builder.ToString();
            }
        }

        /// <summary>
        /// Shared by every TrySave call.
        /// </summary>
        private static readonly object SyncRoot = new object();
    }
}
