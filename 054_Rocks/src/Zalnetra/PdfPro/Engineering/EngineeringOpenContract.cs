/*
 * Classifies a file the user picked as PDF, IFC or RVT before anything is opened. Inspect resolves
 * the full path and reads at most the first 64 KB. RVT is chosen by extension, while PDF and IFC
 * are chosen by content signature. The result is an EngineeringOpenRequest carrying the path, kind
 * and length. MissingDecoderMessage supplies the user-facing text when no decoder exists for a
 * kind.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalnetra.PdfPro.Engineering {
    public sealed class EngineeringOpenRequest {
        public string Path { get; internal set; }
        public EngineeringFileKind Kind { get; internal set; }
        public long Length { get; internal set; }
        public string ExpectedSha256 { get; internal set; }
        /// <summary>
        /// Gives the lower-case enum name: for example, Ifc becomes "ifc".
        /// </summary>
        public string WireFormat { get { return Kind.ToString().ToLowerInvariant(); } }
        public bool IsPdf { get { return Kind == EngineeringFileKind.Pdf; } }
    }

    public static class EngineeringOpenContract {
        public const long MaximumEngineeringBytes = 128L * 1024L * 1024L;
        public const string OpenFileFilter = "Supported documents|*.pdf;*.ifc;*.rvt|PDF|*.pdf|3D PDF|*.pdf|IFC|*.ifc|RVT|*.rvt";
        public const long MaximumPdfBytes = 512L * 1024L * 1024L;

        public static EngineeringOpenRequest Inspect(string path) {
            if (string.IsNullOrWhiteSpace(path)) throw new System.ArgumentException("Choose a document.");
            var full = System.IO.Path.GetFullPath(path);
            using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The 512 MB ceiling applies to every kind. IFC gets a tighter 128 MB check once
                // the kind is known.
                if (stream.Length < 1 || stream.Length > MaximumPdfBytes) throw new InvalidDataException("The file is empty or exceeds the 512 MB reader limit.");
                var buffer = new byte[(int)System.Math.Min(65536L, stream.Length)];
                int filled = 0, read;
                while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) > 0) filled += read;
                // The decoded prefix is used only for ASCII signature tests, so invalid UTF-8 in
                // binary content does not affect the outcome.
                var prefix = Encoding.UTF8.GetString(buffer, 0, filled);
                var extension = System.IO.Path.GetExtension(full).ToLowerInvariant();
                EngineeringFileKind kind;
                // Order matters. RVT and the refused standalone extensions are decided by
                // extension first, so those files never reach the signature tests. For other
                // extensions the PDF signature decides, whatever the extension says.
                if (extension == ".rvt") kind = EngineeringFileKind.Rvt;
                else if (extension == ".step" || extension == ".stp" || extension == ".u3d" || extension == ".zentanor") throw new InvalidDataException("This standalone file type is not available. Choose PDF, 3D PDF, IFC or RVT.");
                else if (prefix.StartsWith("%PDF-", System.StringComparison.Ordinal)) kind = EngineeringFileKind.Pdf;
                else if (prefix.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("ISO-10303-21;", System.StringComparison.OrdinalIgnoreCase)) {
                    // The header must declare an IFC schema within the bytes read, for example
                    // FILE_SCHEMA(('IFC4')). An ISO-10303-21 file without one is refused.
                    var hasSchema = Regex.IsMatch(prefix, @"FILE_SCHEMA\s*\(\s*\(\s*'IFC[0-9A-Z_]*'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    if (!hasSchema) throw new InvalidDataException("IFC schema was not found in the bounded header. This document cannot be opened by the available routes.");
                    kind = EngineeringFileKind.Ifc;
                }
                else throw new InvalidDataException("Unrecognized document signature. Choose PDF, 3D PDF, IFC or RVT.");
                if (kind == EngineeringFileKind.Ifc && stream.Length > MaximumEngineeringBytes)
                    throw new InvalidDataException("This engineering engine contract supports files up to 128 MB. The ordinary PDF reader remains available up to 512 MB.");
                return new EngineeringOpenRequest { Path = full, Kind = kind, Length = stream.Length };
            }
        }

        public static string MissingDecoderMessage(EngineeringFileKind kind) {
            if (kind == EngineeringFileKind.Rvt)
                return "RVT viewing is unavailable: a licensed local RVT engine has not been integrated. No model has been loaded. The file has not been uploaded or modified.";
            return kind + ": a verified decoder package is not available. The source has not been modified.";
        }
    }
}
