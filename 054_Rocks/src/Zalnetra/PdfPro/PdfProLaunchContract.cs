/*
 * Defines the JSON data contracts for a launch request and a component manifest, and the checks
 * and quoting used around a launch. Write runs Validate before it creates the request file, and
 * Validate passes every listed path through ValidatePdfPath, which resolves the path and requires
 * an existing .pdf file. Read<T> loads any of these contracts from a file with a size cap.
 * QuoteArgument escapes one value for a process command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.PdfPro {
    /// <summary>
    /// The serializer writes members by their Order values, which gives schemaVersion, purpose,
    /// files, hostTheme, and not the order the fields are declared in.
    /// </summary>
    [DataContract]
    internal sealed class PdfProLaunchRequest {
        /// <summary>
        /// Validate accepts only 1, so a request that keeps this default passes that check.
        /// </summary>
        [DataMember(Name = "schemaVersion", Order = 1)] public int SchemaVersion = 1;
        [DataMember(Name = "files", Order = 3)] public List<string> Files = new List<string>();
        /// <summary>
        /// Starts as null, which Validate rejects; only "preview" or "export-result" pass.
        /// </summary>
        [DataMember(Name = "purpose", Order = 2)] public string Purpose;
        [DataMember(Name = "hostTheme", Order = 4)] public string HostTheme;
    }

    [DataContract]
    internal sealed class PdfProComponentManifest {
        [DataMember(Name = "schemaVersion")] public int SchemaVersion { get; set; }
        [DataMember(Name = "launchSchemaVersion")] public int LaunchSchemaVersion { get; set; }
        [DataMember(Name = "product")] public string Product { get; set; }
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "executable")] public string Executable { get; set; }
        /// <summary>
        /// This member and the next two are left out of written JSON while they hold false or 0,
        /// and a document without them reads back as that default.
        /// </summary>
        [DataMember(Name = "engineeringDevelopment", EmitDefaultValue = false)] public bool EngineeringDevelopment { get; set; }
        [DataMember(Name = "maximumRasterPixels", EmitDefaultValue = false)] public long MaximumRasterPixels { get; set; }
        [DataMember(Name = "vectorExportVersion", EmitDefaultValue = false)] public int VectorExportVersion { get; set; }
        /// <summary>
        /// Has no initializer, so it is null when the JSON has no files member.
        /// </summary>
        [DataMember(Name = "files")] public List<PdfProComponentFile> Files { get; set; }
    }

    [DataContract]
    internal sealed class PdfProComponentFile {
        [DataMember(Name = "path")] public string Path { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
    }

    internal static class PdfProLaunchContract {
        internal static void Validate(PdfProLaunchRequest request) {
            if (request == null || request.SchemaVersion != 1) throw new InvalidDataException("Unsupported BRIVOTO PDF Pro launch protocol.");
            if (request.Purpose != "preview" && request.Purpose != "export-result") throw new InvalidDataException("Unsupported PDF launch purpose.");
            if (request.HostTheme != "light" && request.HostTheme != "dark") throw new InvalidDataException("Invalid host theme.");
            // A null or empty list is refused, and so is a list of nine or more; counts 1 to 8
            // pass.
            if (request.Files == null || request.Files.Count == 0 || request.Files.Count > 8)
                throw new InvalidDataException("Open between one and eight PDF files per launch.");
            // The full path each call returns is not stored, so the request keeps its paths as
            // given and only the checks apply.
            foreach (string file in request.Files)
                ValidatePdfPath(file);
        }

        /// <summary>
        /// Device and long-path prefixes are refused. A root shorter than 3 characters, such as
        /// "C:", would make a drive-relative path (on Windows; a Unix root "/" is absolute).
        /// </summary>
        internal static string ValidatePdfPath(string value) {
            // Whitespace-only, relative and NUL-containing values fail with the same message as
            // the \\?\ and \\.\ prefixes.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) || value.IndexOf('\0') >= 0
                || value.StartsWith(@"\\?\", StringComparison.Ordinal) || value.StartsWith(@"\\.\", StringComparison.Ordinal))
                throw new InvalidDataException("An absolute local or UNC PDF file path is required.");
            string root = Path.GetPathRoot(value);
            // On Windows a root of "\" (as in "\docs\a.pdf") is refused as well, because its
            // length is 1. "C:\a.pdf" has the root "C:\" of length 3 and passes.
            if (root.Length < 3 && Path.DirectorySeparatorChar == '\\') throw new InvalidDataException("Drive-relative paths are not supported.");
            // GetFullPath collapses "." and ".." segments, so the extension and existence checks
            // look at the place the path really names.
            string full = Path.GetFullPath(value);
            // The extension test ignores case, so "A.PDF" passes, and the file must exist at the
            // time of the call.
            if (!string.Equals(Path.GetExtension(full), ".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                throw new FileNotFoundException("The requested PDF is unavailable.", full);
            return full;
        }

        internal static T Read<T>(string path, long maximumBytes) {
            using (var input = File.OpenRead(path)) {
                // The length is checked before any reading, so an empty file or one over
                // maximumBytes is refused without parsing it.
                if (input.Length == 0 || input.Length > maximumBytes) throw new InvalidDataException("Invalid component document size.");
                // The reader honours a byte order mark, so UTF-16 or BOM-prefixed text is decoded
                // and then re-encoded as UTF-8 bytes without a BOM for the serializer.
                using (var reader = new StreamReader(input, Encoding.UTF8, true))
                using (var memory = new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadToEnd())))
                    return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(memory);
            }
        }

        internal static void Write(string path, PdfProLaunchRequest request) {
            // Validation runs before the file is opened, so an invalid request leaves no file
            // behind.
            Validate(request);
            // CreateNew throws when the path already exists, so an existing file is never
            // overwritten.
            using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(PdfProLaunchRequest)).WriteObject(output, request);
        }

        /// <summary>
        /// Follows the Windows command-line rules: the value is wrapped in quotes, and backslashes
        /// are doubled only when a quote follows them.
        /// </summary>
        internal static string QuoteArgument(string value) {
            if (value == null || value.IndexOf('\0') >= 0) throw new ArgumentException("Invalid process argument.");
            var escaped = new StringBuilder("\"");
            // Counts a run of backslashes not yet written; the next character decides how many are
            // emitted.
            int backslashes = 0;
            foreach (char c in value) {
                if (c == '\\') backslashes++;
                else {
                    // Before a quote, n pending backslashes become 2n+1 followed by the quote, so
                    // a\"b becomes a\\\"b.
                    if (c == '"') escaped.Append('\\', backslashes * 2 + 1).Append('"');
                    else escaped.Append('\\', backslashes).Append(c);
                    backslashes = 0;
                }
            }
            // Trailing backslashes are doubled so the closing quote stays a delimiter: C:\dir\
            // becomes "C:\dir\\".
            return escaped.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }
}
