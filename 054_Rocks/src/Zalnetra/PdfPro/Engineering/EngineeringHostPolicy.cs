/*
 * Sets the boundary rules for the embedded engineering host page: which message sender is
 * accepted, how a request URL maps to a relative resource path, and how a resource is read only
 * when its SHA-256 matches a listed hash. It also parses an incoming JSON message into XML and
 * checks its protocol version and type. ResourcePath returns a forward-slash relative path, the
 * same form ReadVerifiedResource uses as its hash-table key. Text is the shared field reader used
 * here and by the audit presentation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace Zalnetra.PdfPro.Engineering {
    public static class EngineeringHostPolicy {
        public const string Origin = "https://brivoto-engineering.local";
        public const string EntryUrl = Origin + "/host.html";
        public const int MaximumMessageBytes = 1024 * 1024;

        /// <summary>
        /// Needs an exact, case-sensitive match with the entry page URL, so the bare origin or any
        /// other page on it is refused.
        /// </summary>
        public static bool IsTrustedMessageSource(string source) {
            return string.Equals(source, EntryUrl, StringComparison.Ordinal);
        }

        public static string ResourcePath(string uri) {
            Uri parsed;
            // Only an absolute https URL on the fixed host and default port passes, and it must
            // have no user info, query or fragment. Anything else throws before the path is
            // examined.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out parsed)
                || parsed.Scheme != "https"
                || parsed.Host != "brivoto-engineering.local" || !parsed.IsDefaultPort
                || parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0)
                throw new InvalidDataException("ENGINEERING_ORIGIN_REJECTED");
            var path = parsed.AbsolutePath.TrimStart('/');
            // Refusing %, backslash and colon keeps escaped sequences, Windows separators and
            // drive syntax out of the relative path. An empty path, meaning the bare origin, is
            // refused too.
            if (path.Length == 0 || path.Contains("%") || path.Contains("\\") || path.Contains(":"))
                throw new InvalidDataException("ENGINEERING_RESOURCE_REJECTED");
            return path;
        }

        public static byte[] ReadVerifiedResource(string root, string relative, IDictionary<string, string> hashes) {
            string expected;
            if (hashes == null || !hashes.TryGetValue(relative, out expected))
                throw new InvalidDataException("ENGINEERING_UNLISTED_RESOURCE");
            // A trailing separator on the root makes the prefix test below fail for a sibling
            // folder whose name merely starts with the root's name.
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ENGINEERING_RESOURCE_ESCAPE");
            using (var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (file.Length > 32 * 1024 * 1024) throw new InvalidDataException("ENGINEERING_RESOURCE_LIMIT");
                var bytes = new byte[file.Length]; int read = 0, n;
                while (read < bytes.Length && (n = file.Read(bytes, read, bytes.Length - read)) > 0) read += n;
                // The hash is compared as hex without dashes, in either case. A short read also
                // fails here, so a file that shrank while being read is refused.
                using (var digest = SHA256.Create()) if (read != bytes.Length || !string.Equals(BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("ENGINEERING_RESOURCE_HASH");
                return bytes;
            }
        }

        public static XmlElement ParseMessage(string json) {
            // The character count is a cheap early cut. The UTF-8 byte count is checked again
            // because one character can encode to several bytes.
            if (json == null || json.Length > MaximumMessageBytes) throw new InvalidDataException("ENGINEERING_MESSAGE_LIMIT");
            var bytes = Encoding.UTF8.GetBytes(json);
            if (bytes.Length > MaximumMessageBytes) throw new InvalidDataException("ENGINEERING_MESSAGE_LIMIT");
            var quotas = new XmlDictionaryReaderQuotas { MaxDepth = 24, MaxStringContentLength = MaximumMessageBytes, MaxArrayLength = 200000 };
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas)) {
                // The JSON reader maps the root object to the document element, so top-level JSON
                // fields become child elements that Text can read. With a null XmlResolver no
                // external resources are resolved.
                var document = new XmlDocument { XmlResolver = null }; document.Load(reader);
                var root = document.DocumentElement;
                if (root == null || Text(root, "schemaVersion") != "1") throw new InvalidDataException("ENGINEERING_PROTOCOL_MISMATCH");
                var type = Text(root, "type");
                if (type != "host-ready" && type != "response" && type != "event") throw new InvalidDataException("ENGINEERING_MESSAGE_TYPE");
                return root;
            }
        }

        public static string Text(XmlElement element, string name) {
            // Returns the inner text of the first child element with that name. If the element or
            // child is missing it returns an empty string, so callers compare against expected
            // values rather than test for null.
            return element != null && element[name] != null ? element[name].InnerText : String.Empty;
        }
    }
}
