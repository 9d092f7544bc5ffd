using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Zalnetra.JalveLio.ProjectTasks {
    /// <summary>
    /// Tasks, libraries and bundles are kept as JSON of their data contracts. The project library is
    /// stored in the model as Base64 text split into chunks, since one stored string value is bounded.
    /// </summary>
    internal static class Codec {
        internal const int ChunkLength = 1024 * 1024;

        internal static T Read<T>(byte[] data) {
            if (data == null || data.Length == 0) throw new InvalidDataException("The task data is empty.");
            object value;
            using (var stream = new MemoryStream(data)) value = new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            if (value == null) throw new InvalidDataException("The task data is empty.");
            return (T)value;
        }

        internal static byte[] Write(object value) {
            using (var stream = new MemoryStream()) { new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value); return stream.ToArray(); }
        }

        /// <summary>
        /// The bytes go to a temporary file beside the target first, which then replaces the target,
        /// so a reader sees either the old file or the new one.
        /// </summary>
        internal static void WriteAtomic(string path, byte[] data) {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path)); Directory.CreateDirectory(folder);
            var temporary = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try {
                File.WriteAllBytes(temporary, data);
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        internal static IList<string> StorageChunks(byte[] data) {
            var text = Convert.ToBase64String(data); var chunks = new List<string>();
            for (var start = 0; start < text.Length; start += ChunkLength) chunks.Add(text.Substring(start, Math.Min(ChunkLength, text.Length - start)));
            return chunks;
        }

        internal static byte[] StorageBytes(IList<string> chunks) {
            if (chunks == null || chunks.Count == 0) throw new InvalidDataException("The stored project tasks are empty.");
            foreach (var chunk in chunks) if (string.IsNullOrEmpty(chunk)) throw new InvalidDataException("The stored project tasks are damaged.");
            try { return Convert.FromBase64String(string.Concat(chunks)); }
            catch (FormatException) { throw new InvalidDataException("The stored project tasks are damaged."); }
        }
    }
}
