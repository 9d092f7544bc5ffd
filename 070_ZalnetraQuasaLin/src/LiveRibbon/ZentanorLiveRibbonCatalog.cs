/*
 * Loads a ribbon catalog from a size-capped file or an in-memory byte snapshot. It checks the
 * outer XML envelope, decodes the base64 payload and signature, and verifies them as RSA-SHA256
 * with the public key built in Verify, all before the payload XML is parsed. ParsePayload then
 * checks product, channel and minimum core version. It turns each tool element into a definition,
 * either taken from the caller's built-in list or read as a package with assembly and icon
 * metadata. Every rule failure throws InvalidDataException, and the only shared state is the
 * static readonly regexes at the end of the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Zalnetra.QuasaLin.LiveRibbon
{
    internal static class ZentanorLiveRibbonCatalog
    {
        /// <summary>
        /// One cap used in four places: the file length, the envelope byte count, the decoded
        /// payload length, and the XmlReader character limit.
        /// </summary>
        private const int MaximumCatalogBytes = 1024 * 1024;

        /// <summary>
        /// Exceptions from opening the file, such as a missing path, come straight from FileStream
        /// and are not wrapped.
        /// </summary>
        public static ZentanorRibbonCatalog LoadAndVerify(
            string path,
            string expectedChannel,
            int revitYear,
            IList<ZentanorRibbonToolDefinition> builtIns)
        {
            var envelope = ReadBoundedFile(path, MaximumCatalogBytes);
            return LoadAndVerifySnapshot(envelope, expectedChannel, revitYear, builtIns);
        }

        /// <summary>
        /// The order of checks matters: envelope shape and algorithm names come first, then base64
        /// decoding, then signature verification, and only then ParsePayload. Unverified payload
        /// bytes are never parsed as a catalog.
        /// </summary>
        internal static ZentanorRibbonCatalog LoadAndVerifySnapshot(
            byte[] envelopeBytes,
            string expectedChannel,
            int revitYear,
            IList<ZentanorRibbonToolDefinition> builtIns)
        {
            // The size check is repeated here because callers can pass bytes directly without
            // going through ReadBoundedFile.
            if (envelopeBytes == null || envelopeBytes.Length == 0 ||
                envelopeBytes.Length > MaximumCatalogBytes)
                throw new InvalidDataException("The ribbon catalog is empty or too large.");

            var envelope = ParseXml(envelopeBytes);
            var root = envelope.Root;
            // The string converts to an XName with no namespace, so a root named zalnetra-ribbon
            // inside any XML namespace fails this check.
            if (root == null || root.Name != "zalnetra-ribbon" ||
                RequiredAttribute(root, "schemaVersion") != "1")
                throw new InvalidDataException("The ribbon catalog format is unsupported.");

            var payloadElement = RequiredElement(root, "payload");
            var signatureElement = RequiredElement(root, "signature");
            // Both comparisons ignore case, so "BASE64" or "rsa-sha256" pass; any other encoding
            // or algorithm name is rejected before decoding.
            if (!string.Equals(RequiredAttribute(payloadElement, "encoding"), "base64",
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(RequiredAttribute(signatureElement, "algorithm"), "RSA-SHA256",
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The ribbon catalog signature format is unsupported.");

            byte[] payload;
            byte[] signature;
            try
            {
                payload = Convert.FromBase64String(payloadElement.Value.Trim());
                signature = Convert.FromBase64String(signatureElement.Value.Trim());
            }
            catch (FormatException)
            {
                // The FormatException is rethrown as InvalidDataException so callers see one
                // exception type for bad envelope data.
                throw new InvalidDataException("The ribbon catalog signature data is invalid.");
            }

            // The payload must be non-empty and within the cap before Verify runs; a failed
            // signature check uses the same exception as a bad length.
            if (payload.Length == 0 || payload.Length > MaximumCatalogBytes || !Verify(payload, signature))
                throw new InvalidDataException(
                    "The ribbon catalog is not an official verified ZENTANOR catalog.");

            return ParsePayload(payload, expectedChannel, revitYear, builtIns);
        }

        /// <summary>
        /// Runs only on bytes that passed Verify, and returns a catalog whose tool list has already
        /// gone through ZentanorRibbonLayoutPlanner.Plan.
        /// </summary>
        private static ZentanorRibbonCatalog ParsePayload(
            byte[] payload,
            string expectedChannel,
            int revitYear,
            IList<ZentanorRibbonToolDefinition> builtIns)
        {
            var document = ParseXml(payload);
            var root = document.Root;
            if (root == null || root.Name != "ribbon")
                throw new InvalidDataException("The verified ribbon payload is invalid.");

            var channel = RequiredAttribute(root, "channel");
            // && binds tighter than ||, so three tests must all pass. The channel must be exactly
            // "stable" or "beta". The product must match ordinally. The channel must equal
            // expectedChannel ignoring case. For example, "beta" with expectedChannel "BETA"
            // passes, but "Beta" in the payload fails the first test.
            if (channel != "stable" && channel != "beta" ||
                !string.Equals(RequiredAttribute(root, "product"), "ZALNETRA Revit Center",
                    StringComparison.Ordinal) ||
                !string.Equals(channel, expectedChannel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The ribbon catalog belongs to a different product or channel.");

            var revision = RequiredAttribute(root, "revision");
            // The revision is only length-checked, not character-checked, and it is placed
            // directly into the restart exception message.
            if (revision.Length > 80)
                throw new InvalidDataException("The ribbon revision is invalid.");

            var minimumCore = ParseVersion(RequiredAttribute(root, "minimumCore"),
                "minimum core version");
            // The installed core version is a fixed literal. A minimumCore of "0.21" parses to
            // minor 21, which is above 20, so it throws the restart exception. "0.20.155" or
            // "0.20" do not throw.
            var installedCore = ParseVersion("0.20.155", "installed core version");
            if (minimumCore > installedCore)
                throw new ZentanorRibbonRestartRequiredException(
                    "Ribbon revision " + revision + " requires ZENTANOR core " + minimumCore + " or later.");

            // Add throws if two built-ins share an Id, so builtIns must have unique ids.
            var builtInById = new Dictionary<string, ZentanorRibbonToolDefinition>(
                StringComparer.Ordinal);
            foreach (var builtIn in builtIns)
                builtInById.Add(builtIn.Id, builtIn);

            var catalog = new ZentanorRibbonCatalog { Revision = revision };
            // Only direct tool children are read, and other child elements are ignored. Duplicate
            // tool ids in the catalog are not rejected here.
            foreach (var element in root.Elements("tool"))
            {
                var id = RequiredAttribute(element, "id");
                ValidateToolId(id);

                var source = RequiredAttribute(element, "source");
                ZentanorRibbonToolDefinition definition;
                if (string.Equals(source, "built-in", StringComparison.Ordinal))
                {
                    ZentanorRibbonToolDefinition builtIn;
                    if (!builtInById.TryGetValue(id, out builtIn))
                    {
                        // "restore-smart-isolate" is an alias. When no built-in has that id, the
                        // "smart-isolate" built-in is used instead and renamed below. Any other
                        // unknown id throws.
                        if (id != "restore-smart-isolate" ||
                            !builtInById.TryGetValue("smart-isolate", out builtIn))
                            throw new InvalidDataException(
                                "The catalog references an unknown built-in tool: " + id + ".");
                    }
                    definition = builtIn.Clone();
                    // The id is set after Clone so an aliased entry keeps the catalog id rather
                    // than "smart-isolate".
                    definition.Id = id;
                }
                else if (string.Equals(source, "package", StringComparison.Ordinal))
                {
                    definition = ParsePackage(element, id, revitYear);
                }
                else
                {
                    throw new InvalidDataException("The catalog contains an unsupported tool source.");
                }

                // Panel, order and all three texts come from the catalog element for both sources
                // and are all required.
                definition.Panel = ParsePanel(RequiredAttribute(element, "panel"));
                definition.Order = ParseNonNegativeInt(RequiredAttribute(element, "order"), "tool order");
                definition.Text = ReadText(element, "text", 80);
                definition.ToolTip = ReadText(element, "toolTip", 300);
                definition.LongDescription = ReadText(element, "description", 1200);
                catalog.Tools.Add(definition);
            }

            // Planning sees the full list, including any restore-smart-isolate entry. That entry
            // is dropped only afterwards, so it takes part in layout but is never returned.
            ZentanorRibbonLayoutPlanner.Plan(catalog.Tools, 24, 24);
            // The loop runs backwards so RemoveAt does not shift items that have not been visited
            // yet.
            for (var index = catalog.Tools.Count - 1; index >= 0; index--)
            {
                var item = catalog.Tools[index];
                if (item.Source == ZentanorRibbonToolSource.BuiltIn &&
                    item.Id == "restore-smart-isolate")
                {
                    catalog.Tools.RemoveAt(index);
                    continue;
                }
                // Only the exact built-in label "Model\nCheck" (after ReadText converts \n) is
                // relabeled; any other model-check text is kept.
                if (item.Source == ZentanorRibbonToolSource.BuiltIn &&
                    item.Id == "model-check" &&
                    item.Text == "Model\nCheck")
                    item.Text = "Zalnetra\nCheck";
            }
            return catalog;
        }

        /// <summary>
        /// Builds a package definition, checking the year range, assembly metadata and optional
        /// icon set. Each failure throws InvalidDataException.
        /// </summary>
        private static ZentanorRibbonToolDefinition ParsePackage(
            XElement element,
            string id,
            int revitYear)
        {
            var minimumRevit = ParsePositiveInt(RequiredAttribute(element, "minimumRevit"),
                "minimum Revit version");
            var maximumRevit = ParsePositiveInt(RequiredAttribute(element, "maximumRevit"),
                "maximum Revit version");
            // The range is inclusive. With minimum 2023 and maximum 2025, revitYear 2024 or 2025
            // passes and 2026 throws; a minimum above the maximum always throws.
            if (minimumRevit > maximumRevit || revitYear < minimumRevit || revitYear > maximumRevit)
                throw new InvalidDataException(
                    "The package for " + id + " is not compatible with this Revit version.");

            var definition = new ZentanorRibbonToolDefinition
            {
                Id = id,
                Source = ZentanorRibbonToolSource.Package,
                Release = RequiredAttribute(element, "release"),
                AssemblyFile = RequiredAttribute(element, "assemblyFile"),
                AssemblyName = RequiredAttribute(element, "assemblyName"),
                AssemblyVersion = RequiredAttribute(element, "assemblyVersion"),
                AssemblyLength = ParsePositiveLong(RequiredAttribute(element, "assemblyLength"),
                    "assembly length"),
                AssemblySha256 = RequiredAttribute(element, "assemblySha256").ToUpperInvariant(),
                EntryType = RequiredAttribute(element, "entryType")
            };
            ValidateVersion(definition.Release, 3, "release");
            ValidateFileName(definition.AssemblyFile, ".dll");
            ValidateAssemblyName(definition.AssemblyName);
            ValidateVersion(definition.AssemblyVersion, 4, "assembly version");
            // This comparison is case-sensitive. ValidateFileName accepts ".DLL", but a name of
            // "Foo.Tools" only matches "Foo.Tools.dll" here.
            if (!string.Equals(definition.AssemblyFile, definition.AssemblyName + ".dll",
                    StringComparison.Ordinal) ||
                !TypeNamePattern.IsMatch(definition.EntryType) ||
                !IsSha256(definition.AssemblySha256))
                throw new InvalidDataException("The package assembly metadata is invalid.");

            var largeIcon = OptionalAttribute(element, "largeIcon");
            var largeDark = OptionalAttribute(element, "largeIconDark");
            var smallIcon = OptionalAttribute(element, "smallIcon");
            var smallDark = OptionalAttribute(element, "smallIconDark");
            // Icons are all or nothing. If none of the four attributes is given, all icon and
            // icon-hash properties stay unset. If any one is given, all four and their hashes are
            // required.
            var anyIcon = !string.IsNullOrEmpty(largeIcon) || !string.IsNullOrEmpty(largeDark) ||
                          !string.IsNullOrEmpty(smallIcon) || !string.IsNullOrEmpty(smallDark);
            if (anyIcon)
            {
                if (string.IsNullOrEmpty(largeIcon) || string.IsNullOrEmpty(largeDark) ||
                    string.IsNullOrEmpty(smallIcon) || string.IsNullOrEmpty(smallDark))
                    throw new InvalidDataException(
                        "A package must provide all four themed ribbon icons.");
                definition.LargeIcon = largeIcon;
                definition.LargeIconDark = largeDark;
                definition.SmallIcon = smallIcon;
                definition.SmallIconDark = smallDark;
                definition.LargeIconSha256 = RequiredSha(element, "largeIconSha256");
                definition.LargeIconDarkSha256 = RequiredSha(element, "largeIconDarkSha256");
                definition.SmallIconSha256 = RequiredSha(element, "smallIconSha256");
                definition.SmallIconDarkSha256 = RequiredSha(element, "smallIconDarkSha256");
                ValidateFileName(largeIcon, ".png");
                ValidateFileName(largeDark, ".png");
                ValidateFileName(smallIcon, ".png");
                ValidateFileName(smallDark, ".png");
            }
            return definition;
        }

        private static bool Verify(byte[] payload, byte[] signature)
        {
            // Builds a public-only RSA key from the embedded modulus and exponent. VerifyData
            // hashes the payload with SHA-256 and checks the signature with PKCS#1 v1.5 padding,
            // and its boolean result is returned as is.
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String("tgcm9LBZ0UIKkKOqyZa2/KD+M2iNq1hJLi39sgBnsiIPIPGD+nIVkC+A8u5kueoSXVGLXaGWucaQR2HlTO49yWZx9vDzrDO0+iFsiE5lzBMLjQE92GCLDDCvXZo0vs7Lt8I+ZdGw6y4HPrXqErrod9jJpkx54+c/kLGm9CQ7qLHuxU6BxZa+b1PmNRl7XWyRlh/simIwdGNrepv4ZFA9+21vI2ENvgZ6qe9KhqMIL8oss9VZNaq6jWrRzAJVBPWFMxrrM54AQKLaeapi0WW4naHSW79ZkDRD+6mkqeLA7MEQbDmlTjF+e3yzdFyADLyYfYmbNO3ZniefN+M+124xe7lsHbp+sdzxpaDEhv4oSkGOgcfUxf3fJyycuekHd3dCWij6BzF+qKshFdqaaCMp6wodW3MGXDAD9YKdramONkPNOmWwfE1NJJLjkYJboGLwbShCCbJVaIim0U7NK/K7MxDa6VPtlLQof5a5fgcdnQg2FpsAZRcV+okoQ0a/2oIh"),
                    Exponent = Convert.FromBase64String("AQAB")
                });
                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
            }
        }

        private static XDocument ParseXml(byte[] bytes)
        {
            // Prohibit makes any DOCTYPE throw, and a null resolver stops external resources from
            // being fetched. XmlException from malformed XML is not wrapped and reaches callers of
            // both public entry points.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = MaximumCatalogBytes
            };
            using (var stream = new MemoryStream(bytes, writable: false))
            using (var reader = XmlReader.Create(stream, settings))
                return XDocument.Load(reader, LoadOptions.None);
        }

        /// <summary>
        /// The stream length is checked before allocation, so at most 1 MiB is allocated.
        /// FileShare.Read lets other readers open the file but blocks writers while it is read.
        /// </summary>
        private static byte[] ReadBoundedFile(string path, int maximumBytes)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length <= 0 || stream.Length > maximumBytes)
                    throw new InvalidDataException("The ribbon catalog is empty or too large.");
                var buffer = new byte[(int)stream.Length];
                var offset = 0;
                // Read may return fewer bytes than asked for, so the loop continues until the
                // buffer is full. A zero return means the file ended early and throws.
                while (offset < buffer.Length)
                {
                    var read = stream.Read(buffer, offset, buffer.Length - offset);
                    if (read == 0)
                        throw new EndOfStreamException("The ribbon catalog is incomplete.");
                    offset += read;
                }
                return buffer;
            }
        }

        private static ZentanorRibbonPanelKind ParsePanel(string value)
        {
            // Panel names are matched exactly and case-sensitively; "Tools" is rejected.
            if (value == "tools") return ZentanorRibbonPanelKind.Tools;
            if (value == "experimental") return ZentanorRibbonPanelKind.Experimental;
            throw new InvalidDataException("The ribbon catalog contains an invalid panel.");
        }

        private static string ReadText(XElement element, string name, int maximumLength)
        {
            // The two characters backslash and n become a newline before the length check. For
            // example, "Model\nCheck" in the attribute is 12 characters and becomes an
            // 11-character two-line label.
            var value = RequiredAttribute(element, name).Replace("\\n", "\n");
            if (value.Length == 0 || value.Length > maximumLength || value.IndexOf('\0') >= 0)
                throw new InvalidDataException("The ribbon catalog contains invalid " + name + ".");
            return value;
        }

        /// <summary>
        /// Upper-cases the value so lowercase hex is accepted, then requires exactly 64 hex digits.
        /// </summary>
        private static string RequiredSha(XElement element, string name)
        {
            var value = RequiredAttribute(element, name).ToUpperInvariant();
            if (!IsSha256(value))
                throw new InvalidDataException("The ribbon catalog contains an invalid file hash.");
            return value;
        }

        private static bool IsSha256(string value)
        {
            return value != null && Regex.IsMatch(value, "^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
        }

        private static void ValidateToolId(string value)
        {
            // Ids start with a lowercase letter and use single dots or hyphens between parts.
            // "smart-isolate" passes, while "a--b", "a-" and "Smart" fail.
            if (value == null || value.Length > 80 || !ToolIdPattern.IsMatch(value))
                throw new InvalidDataException("The ribbon catalog contains an invalid tool id.");
        }

        private static void ValidateFileName(string value, string extension)
        {
            // The pattern allows no slashes or leading dot, so only a bare file name passes. The
            // ".." test also rejects names like "a..png".
            if (!FileNamePattern.IsMatch(value) ||
                !value.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ||
                value.IndexOf("..", StringComparison.Ordinal) >= 0)
                throw new InvalidDataException("The ribbon catalog contains an invalid file name.");
        }

        private static void ValidateAssemblyName(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 160 ||
                !Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant))
                throw new InvalidDataException("The package assembly name is invalid.");
        }

        private static void ValidateVersion(string value, int parts, string field)
        {
            // A null value becomes one empty segment, so the count check or the parse check
            // rejects it.
            var segments = (value ?? string.Empty).Split('.');
            if (segments.Length != parts)
                throw new InvalidDataException("The package " + field + " is invalid.");
            int number;
            foreach (var segment in segments)
                if (!int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out number) ||
                    number < 0 || number > ushort.MaxValue ||
                    number.ToString(CultureInfo.InvariantCulture) != segment)
                    throw new InvalidDataException("The package " + field + " is invalid.");
        }

        private static Version ParseVersion(string value, string field)
        {
            Version version;
            // Version.TryParse needs two to four numeric components, so "1" alone is rejected.
            if (!Version.TryParse(value, out version))
                throw new InvalidDataException("The ribbon " + field + " is invalid.");
            return version;
        }

        private static int ParseNonNegativeInt(string value, string field)
        {
            int number;
            // NumberStyles.None rejects a leading minus sign, so negative text fails at TryParse.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 0)
                throw new InvalidDataException("The ribbon " + field + " is invalid.");
            return number;
        }

        private static int ParsePositiveInt(string value, string field)
        {
            // Zero passes ParseNonNegativeInt and is rejected only here.
            var number = ParseNonNegativeInt(value, field);
            if (number <= 0)
                throw new InvalidDataException("The ribbon " + field + " is invalid.");
            return number;
        }

        private static long ParsePositiveLong(string value, string field)
        {
            long number;
            // Lengths are limited to 1 through 256 MiB.
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number) ||
                number <= 0 || number > 256L * 1024L * 1024L)
                throw new InvalidDataException("The ribbon " + field + " is invalid.");
            return number;
        }

        private static XElement RequiredElement(XElement parent, string name)
        {
            var element = parent.Element(name);
            if (element == null)
                throw new InvalidDataException("The ribbon catalog is missing " + name + ".");
            return element;
        }

        private static string RequiredAttribute(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            // A whitespace-only attribute counts as missing, and the returned value is trimmed, so
            // callers never get leading or trailing spaces.
            if (attribute == null || string.IsNullOrWhiteSpace(attribute.Value))
                throw new InvalidDataException("The ribbon catalog is missing " + name + ".");
            return attribute.Value.Trim();
        }

        private static string OptionalAttribute(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            // A present but blank attribute returns an empty string, which ParsePackage treats the
            // same as an absent one.
            return attribute == null ? null : attribute.Value.Trim();
        }

        private static readonly Regex ToolIdPattern = new Regex(
            "^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$",
            RegexOptions.CultureInvariant);
        private static readonly Regex FileNamePattern = new Regex(
            "^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Type names are 2 to 240 characters. They allow dots for namespaces and '+' for nested
        /// types, but no generic or assembly-qualified syntax.
        /// </summary>
        private static readonly Regex TypeNamePattern = new Regex(
            "^[A-Za-z_][A-Za-z0-9_.+]{1,239}$",
            RegexOptions.CultureInvariant);
    }
}
