/*
 * Screens a local document before opening it, choosing a file kind from its extension or its
 * leading bytes and applying size limits, and supplies the message and resource rules for an
 * embedded engineering host page. ResourcePath reduces a request URI to a relative path, which
 * ReadVerifiedResource loads only if a hash manifest lists it and the SHA-256 of its bytes
 * matches. ParseMessage turns a bounded JSON message into an XML element through the JSON-to-XML
 * reader. Text reads named child values from that element, both for the protocol checks and for
 * EngineeringAuditPresentation, which cross-checks import counts before summarizing them and
 * flattens a message into indented text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using ZENTANOR.Contracts.ExportHandoff;

namespace Zalnetra.PdfPro.Engineering
{
    public static class EngineeringOpenContract
    {
        public const string OpenFileFilter = "Supported documents|*.pdf;*.ifc;*.rvt|PDF|*.pdf|3D PDF|*.pdf|IFC|*.ifc|RVT|*.rvt";
        public const long MaximumPdfBytes = 512L * 1024L * 1024L;
        public const long MaximumEngineeringBytes = 128L * 1024L * 1024L;

        /// <summary>
        /// Returns the full path, detected kind and length; a blank path throws ArgumentException,
        /// and size or format problems throw InvalidDataException.
        /// </summary>
        public static EngineeringOpenRequest Inspect(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Choose a document.");
            string full = Path.GetFullPath(path);
            using (FileStream input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The 512 MiB ceiling applies to every kind before any bytes are read; IFC gets a
                // tighter limit further down.
                if (input.Length <= 0 || input.Length > MaximumPdfBytes) throw new InvalidDataException("The file is empty or exceeds the 512 MB reader limit.");
                // At most the first 64 KiB is examined, so signatures and the IFC schema
                // declaration must appear within it; UTF-8 decoding keeps a leading byte-order
                // mark as U+FEFF, which the IFC test trims.
                byte[] header = new byte[Math.Min(65536L, input.Length)];
                int read = 0;
                while (read < header.Length)
                {
                    int chunk = input.Read(header, read, header.Length - read);
                    if (chunk <= 0) break;
                    read += chunk;
                }
                string ascii = Encoding.UTF8.GetString(header, 0, read);
                string extension = Path.GetExtension(full).ToLowerInvariant();
                EngineeringFileKind kind;
                // Order matters: the .rvt extension wins without any content check, the listed
                // extensions are refused even if their content is PDF, and after that content
                // decides, so a file named x.txt that begins with %PDF- is accepted as Pdf.
                if (extension == ".rvt") kind = EngineeringFileKind.Rvt;
                else if (extension == ".step" || extension == ".stp" || extension == ".u3d" || extension == ".zentanor") throw new InvalidDataException("This standalone file type is not available. Choose PDF, 3D PDF, IFC or RVT.");
                else if (ascii.StartsWith("%PDF-", StringComparison.Ordinal)) kind = EngineeringFileKind.Pdf;
                else if (ascii.TrimStart('\uFEFF', ' ', '\t', '\r', '\n').StartsWith("ISO-10303-21;", StringComparison.OrdinalIgnoreCase))
                {
                    if (!Regex.IsMatch(ascii, @"FILE_SCHEMA\s*\(\s*\(\s*'IFC[0-9A-Z_]*'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) throw new InvalidDataException("IFC schema was not found in the bounded header. This document cannot be opened by the available routes.");
                    kind = EngineeringFileKind.Ifc;
                }
                else throw new InvalidDataException("Unrecognized document signature. Choose PDF, 3D PDF, IFC or RVT.");
                // Only IFC gets the 128 MiB limit; a 300 MiB PDF or .rvt file still passes.
                if (kind == EngineeringFileKind.Ifc && input.Length > MaximumEngineeringBytes) throw new InvalidDataException("This engineering engine contract supports files up to 128 MB. The ordinary PDF reader remains available up to 512 MB.");
                return new EngineeringOpenRequest { Path = full, Kind = kind, Length = input.Length };
            }
        }

        public static string MissingDecoderMessage(EngineeringFileKind kind)
        {
            if (kind == EngineeringFileKind.Rvt) return "RVT viewing is unavailable: a licensed local RVT engine has not been integrated. No model has been loaded. The file has not been uploaded or modified.";
            // Other kinds are prefixed with their enum name, so Ifc yields "Ifc: a verified
            // decoder package...".
            return kind + ": a verified decoder package is not available. The source has not been modified.";
        }
    }

    public sealed class EngineeringOpenRequest
    {
        public string Path { get; internal set; }
        public EngineeringFileKind Kind { get; internal set; }
        public long Length { get; internal set; }
        public string ExpectedSha256 { get; internal set; }
        public string WireFormat { get { return Kind.ToString().ToLowerInvariant(); } }
        public bool IsPdf { get { return Kind == EngineeringFileKind.Pdf; } }
    }

    public static class EngineeringHostPolicy
    {
        public const string Origin = "https://brivoto-engineering.local";
        public const string EntryUrl = Origin + "/host.html";
        public const int MaximumMessageBytes = 1024 * 1024;

        /// <summary>
        /// Accepts only an exact, case-sensitive match with EntryUrl, so any other page on the same
        /// origin is refused.
        /// </summary>
        public static bool IsTrustedMessageSource(string source)
        {
            return string.Equals(source, EntryUrl, StringComparison.Ordinal);
        }

        public static string ResourcePath(string uri)
        {
            Uri parsed;
            // The URI must be absolute https on the engineering host at the default port, with no
            // user info, query or fragment; every such failure throws the same rejection code.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || parsed.Host != "brivoto-engineering.local"
                || !parsed.IsDefaultPort
                || parsed.UserInfo.Length != 0
                || parsed.Query.Length != 0
                || parsed.Fragment.Length != 0)
                throw new InvalidDataException("ENGINEERING_ORIGIN_REJECTED");
            // Leading slashes are removed; percent signs are refused so escaped characters never
            // reach file lookup, and backslash and colon are refused, which rules out drive
            // letters and Windows separators in the result.
            string relative = parsed.AbsolutePath.TrimStart('/');
            if (relative.Length == 0 || relative.Contains("%") || relative.Contains("\\") || relative.Contains(":"))
                throw new InvalidDataException("ENGINEERING_RESOURCE_REJECTED");
            return relative;
        }

        public static byte[] ReadVerifiedResource(string root, string relative, IDictionary<string, string> hashes)
        {
            string expectedHash;
            // The manifest lookup comes first, so an unlisted path never touches the file system;
            // the key must match the relative path as the dictionary's comparer sees it.
            if (hashes == null || !hashes.TryGetValue(relative, out expectedHash))
                throw new InvalidDataException("ENGINEERING_UNLISTED_RESOURCE");
            // The relative path is joined to the root with a trailing separator and normalized,
            // collapsing any .. segments; the prefix test then rejects any result outside the
            // root. For example, root C:\app\web and a/b.js give C:\app\web\a\b.js, which passes.
            string full = Path.GetFullPath(Path.Combine(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, relative.Replace('/', Path.DirectorySeparatorChar)));
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ENGINEERING_RESOURCE_ESCAPE");
            using (FileStream input = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files over 32 MiB are refused before allocation, which also keeps the checked
                // int cast in range.
                if (input.Length > 32L * 1024L * 1024L) throw new InvalidDataException("ENGINEERING_RESOURCE_LIMIT");
                byte[] bytes = new byte[checked((int)input.Length)];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = input.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // A short read and a hash mismatch both throw; BitConverter yields upper-case
                    // hex, so the comparison ignores case in the manifest value.
                    if (offset != bytes.Length || !string.Equals(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty), expectedHash, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("ENGINEERING_RESOURCE_HASH");
                }
                return bytes;
            }
        }

        public static XmlElement ParseMessage(string json)
        {
            // The character count is checked before encoding and the byte count again after, since
            // UTF-8 can need three bytes per character: 400,000 such characters become 1,200,000
            // bytes, over the 1,048,576 limit.
            if (json == null || json.Length > MaximumMessageBytes) throw new InvalidDataException("ENGINEERING_MESSAGE_LIMIT");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            if (bytes.Length > MaximumMessageBytes) throw new InvalidDataException("ENGINEERING_MESSAGE_LIMIT");
            var quotas = new XmlDictionaryReaderQuotas { MaxDepth = 24, MaxStringContentLength = MaximumMessageBytes, MaxArrayLength = 200000 };
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas))
            {
                XmlDocument document = new XmlDocument { XmlResolver = null };
                document.Load(reader);
                XmlElement root = document.DocumentElement;
                // The JSON reader maps each property to a child element of the root, so
                // schemaVersion given as the number 1 or as the string "1" both read as 1; a
                // missing field reads as empty and fails.
                if (root == null || Text(root, "schemaVersion") != "1") throw new InvalidDataException("ENGINEERING_PROTOCOL_MISMATCH");
                string type = Text(root, "type");
                if (type != "host-ready" && type != "response" && type != "event") throw new InvalidDataException("ENGINEERING_MESSAGE_TYPE");
                return root;
            }
        }

        public static string Text(XmlElement element, string name)
        {
            // Returns the inner text of the first child element with that name, or empty when the
            // element or child is absent, so callers comparing against required values treat
            // absence as a mismatch.
            return element != null && element[name] != null ? element[name].InnerText : string.Empty;
        }
    }

    public static class EngineeringAuditPresentation
    {
        public static string Summary(XmlElement ready)
        {
            // The audit must be version 1 and its counts must reconcile before any summary is
            // produced.
            if (EngineeringHostPolicy.Text(ready, "importAuditVersion") != "1") throw new InvalidDataException("Unsupported import audit version. Model completeness is not verified.");
            XmlElement counts = ready["importCounts"];
            int total = Count(counts, "total");
            int direct = Count(counts, "directGeometry");
            int children = Count(counts, "representedByChildren");
            int virtualNodes = Count(counts, "virtual");
            int unsupported = Count(counts, "unsupportedGeometry");
            int failed = Count(counts, "failed");
            // Three identities must hold: total equals the five categories summed,
            // omittedElementCount equals unsupported plus failed, and withoutDirectGeometryCount
            // equals total minus direct. For example, total 10, direct 6, children 2, virtual 1,
            // unsupported 1 and failed 0 need omitted 1 and without-direct 4.
            if (total != direct + children + virtualNodes + unsupported + failed || Count(ready, "omittedElementCount") != unsupported + failed || Count(ready, "withoutDirectGeometryCount") != total - direct)
                throw new InvalidDataException("Import audit counts are inconsistent. Model completeness is not verified.");
            bool partial = unsupported + failed > 0;
            // When anything was omitted, the message itself must say partial; a complete import
            // leaves the completeness field unchecked.
            if (partial && EngineeringHostPolicy.Text(ready, "completeness") != "partial") throw new InvalidDataException("Incomplete geometry cannot be reported as complete.");
            return (partial ? "PARTIAL MODEL" : "All elements accounted for") + " — source fidelity is not certified.\r\nTotal: " + total + " | Direct geometry: " + direct + " | By children: " + children + " | Virtual/empty: " + virtualNodes + " | Unsupported: " + unsupported + " | Failed: " + failed;
        }
        static int Count(XmlElement element, string name)
        {
            int value;
            // Each count must be an integer from 0 to 150000, so summing five of them cannot
            // overflow; a missing importCounts element makes every count read as empty and throw.
            if (!int.TryParse(EngineeringHostPolicy.Text(element, name), out value) || value < 0 || value > 150000) throw new InvalidDataException("Invalid import audit count: " + name);
            return value;
        }

        public static string PlainText(XmlElement value)
        {
            var text = new StringBuilder();
            Append(value, text, 0);
            return text.ToString();
        }
        /// <summary>
        /// Recursion stops past depth 8 or once the text reaches 60000 characters; length is
        /// checked before each line, so output can pass 60000 by one line of up to 1024 value
        /// characters plus indent and name.
        /// </summary>
        static void Append(XmlElement value, StringBuilder text, int depth)
        {
            if (value == null || text.Length >= 60000 || depth > 8) return;
            // An element with no children, or whose first child is text, is written as one line
            // indented two spaces per level, with its value cut to 1024 characters; otherwise only
            // child elements are visited and other nodes are skipped.
            if (!value.HasChildNodes || value.FirstChild is XmlText)
            {
                text.Append(new string(' ', depth * 2));
                text.Append(value.Name);
                text.Append(": ");
                string single = value.InnerText;
                text.Append(single.Substring(0, Math.Min(1024, single.Length)));
                text.AppendLine();
                return;
            }
            foreach (XmlNode child in value.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null) Append(childElement, text, depth + 1);
                if (text.Length >= 60000) return;
            }
        }
    }
}
