/*
 * Stages one package tool and its signed ribbon catalog into a destination tree split by Revit
 * year and channel. After the request is checked, a named mutex built from the destination, year
 * and channel keeps other staging runs for the same target out. While it is held, the JSON
 * manifest is accepted only if its SHA-256 matches the caller's hash, and its runtime folder must
 * match the inventory exactly. The RSA-signed XML catalog must then carry an entry identical to
 * the manifest's tool, and any installed catalog must also verify and leave every other tool
 * unchanged. Package and catalog are written through staging copies that are re-hashed before they
 * move into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zalnetra.QuasaLin.UnifiedInstaller
{
    internal static class LiveRibbonBundleInstaller
    {
        /// <summary>
        /// Size ceiling in bytes (256 KiB) for the payload manifest read by ReadVerifiedManifest.
        /// </summary>
        private const int MaximumManifestBytes = 262144;
        /// <summary>
        /// Ceiling in bytes (1 MiB) for the signed envelope file, its decoded payload and the
        /// character limit of the XML reader.
        /// </summary>
        private const int MaximumCatalogBytes = 1048576;
        /// <summary>
        /// Upper bound on the number of entries in the manifest's runtime inventory; an empty
        /// inventory is rejected separately.
        /// </summary>
        private const int MaximumRuntimeFiles = 64;
        /// <summary>
        /// Upper bound in bytes (256 MiB) for each runtime file, the manifest's assembly length and
        /// a catalog entry's assemblyLength.
        /// </summary>
        private const long MaximumRuntimeFileBytes = 268435456L;
        /// <summary>
        /// The catalog root's product attribute must equal this string exactly.
        /// </summary>
        private const string ProductName = "ZALNETRA Revit Center";
        /// <summary>
        /// Base64 RSA public exponent that Stage hands to signature verification together with the
        /// modulus below.
        /// </summary>
        private const string ProductionExponent = "AQAB";
        /// <summary>
        /// Base64 RSA public modulus; VerifySignature decodes it and imports it as the only key a
        /// catalog signature is checked against.
        /// </summary>
        private const string ProductionModulus = "l81gYclielfsc8Aip+JRE4Pl9c0A/nyNTsLQCW0gHhV78aW/K47cShBTUD3YVLfuDfJ8JsU/B2a0bbGygp5ErSfqglzNjoOVMwb/ByauRPffdMOkyTK2P0pxowNDtIL/QOqzKGd8uSW1icyDz8JqmVNEW5NxiD6vTDg1xOhRFPm3X/JF+J3jvvNW0OS2xhDPTwmekmWkKWyeL9WTJ0qKtiUbQJ0DUsypAYE97uFvyEZs4bnCbpIXZBFs768vAUA+YElVW0f1fmVJohXFdmXLxlRu2JZSYzPAO55drSnoEQCu/BI1m2YrMbJeOzIQqajce8FMXuJkqa5A+5dvwTFYENwMQV9a/fIFY+hozRp5i1X6sQkJlfaIxstPoAyLfS/oqPruJDYpkET7J0OMXdrYHF33RLmK6EjwmjjH7p4SR+Yfk0XjdoxxIzaNMS5fX+on1yC4Mey2QaIqUmFjVfYDAluJL2l5zJeVOJ8bmTliawt2bxsw70Erzzhtfc5I2kXV";
        /// <summary>
        /// The name must start with a letter or digit and be 1 to 160 characters drawn from
        /// letters, digits, dot, underscore and hyphen. Because it has no path separators, it can
        /// only name an entry directly inside its folder.
        /// </summary>
        private static readonly Regex SafeName = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,159}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Lowercase segments joined by single dots or hyphens, e.g. "wall.tag-v2"; the leading
        /// segment must start with a letter, and doubled or trailing separators fail.
        /// </summary>
        private static readonly Regex ToolId = new Regex(@"^[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Uppercase-only hex, matching what HashBytes and HashFile produce, so the ordinal hash
        /// comparisons elsewhere never fail because of letter case.
        /// </summary>
        private static readonly Regex Sha256 = new Regex(@"^[A-F0-9]{64}$", RegexOptions.CultureInvariant);
        private static readonly Regex AssemblyName = new Regex(@"^[A-Za-z][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Two to 240 characters, starting with a letter or underscore; dots and plus signs allow
        /// nested type names.
        /// </summary>
        private static readonly Regex TypeName = new Regex(@"^[A-Za-z_][A-Za-z0-9_.+]{1,239}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Verified catalog contents: each tool id maps to that element's full attribute set, so
        /// whole entries can be compared with SameFields.
        /// </summary>
        private sealed class Catalog
        {
            public string Revision { get; set; }
            public string Channel { get; set; }
            /// <summary>
            /// SHA-256 of the complete envelope file, not of the payload. StageCatalog later
            /// compares on-disk files against it.
            /// </summary>
            public string EnvelopeSha256 { get; set; }
            public Dictionary<string, Dictionary<string, string>> Tools { get; private set; }
            public Catalog() { Tools = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal); }
        }

        /// <summary>
        /// Public entry point; it runs the staging pipeline against the built-in production key.
        /// </summary>
        public static LiveRibbonStageResult Stage(LiveRibbonStageRequest request)
        {
            return StageCore(request, ProductionModulus, ProductionExponent);
        }

        /// <summary>
        /// Validates the request before taking the lock, so malformed input fails without waiting
        /// on another staging run.
        /// </summary>
        private static LiveRibbonStageResult StageCore(LiveRibbonStageRequest request, string trustedModulus, string trustedExponent)
        {
            ValidateRequest(request);
            // The hash input is uppercased by HashText, so "C:\Revit" and "c:\revit" with the same
            // year and channel share one mutex. The "Local\" prefix scopes the name to the current
            // session, and the first 32 hex characters of the hash keep it short.
            string mutexName = "Local\\ZALNETRA.ZENTANOR.LiveRibbon." + HashText(FullPath(request.DestinationRoot) + "|" + request.RevitYear.ToString(CultureInfo.InvariantCulture) + "|" + request.Channel).Substring(0, 32);
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(false, mutexName))
            {
                bool owned = false;
                try
                {
                    // An abandoned mutex still passes ownership to this thread, so it is treated
                    // as acquired. Waiting longer than 30 seconds ends in the IOException below.
                    try { owned = mutex.WaitOne(System.TimeSpan.FromSeconds(30)); }
                    catch (System.Threading.AbandonedMutexException) { owned = true; }
                    if (!owned) { throw new IOException("Another ZENTANOR live-ribbon staging operation is still active."); }
                    return StageUnderLock(request, trustedModulus, trustedExponent);
                }
                finally { if (owned) { mutex.ReleaseMutex(); } }
            }
        }

        /// <summary>
        /// The order matters: every input is fully verified before anything under the destination
        /// root is created. The package is staged before the catalog, so an installed catalog never
        /// refers to a package that was not written.
        /// </summary>
        private static LiveRibbonStageResult StageUnderLock(LiveRibbonStageRequest request, string trustedModulus, string trustedExponent)
        {
            string bundleRoot = FullPath(request.BundleRoot);
            string destinationRoot = FullPath(request.DestinationRoot);
            string manifestPath = Path.Combine(bundleRoot, "payload-manifest.json");
            // The manifest is read only from the fixed file name inside the bundle, and it is
            // accepted only when its bytes hash to the value the caller supplied.
            PayloadManifest manifest = ReadVerifiedManifest(manifestPath, request.ExpectedManifestSha256);
            ValidateManifest(manifest, request.RevitYear);
            // The source layout is packages/<year>/<tool id>/<release>. Tool id and release were
            // validated above, so neither can contain path separators.
            string runtimeRoot = Path.Combine(bundleRoot, "packages", request.RevitYear.ToString(CultureInfo.InvariantCulture), manifest.Tool.Id, manifest.Tool.Release);
            VerifyRuntimeDirectory(runtimeRoot, manifest.RuntimeFiles);

            // The candidate catalog must pass signature, product, channel, core-version and
            // per-tool checks before any of its content is used.
            Catalog candidate = ReadAndVerifyCatalog(request.SignedCatalogPath, request.Channel, request.RevitYear,
                request.InstalledCoreVersion, trustedModulus, trustedExponent);
            // Binds the hash-checked manifest to the signed catalog: the tool's entry must carry
            // exactly the same attributes and values.
            RequireManifestTool(candidate, manifest.Tool);

            string catalogPath = Path.Combine(destinationRoot, request.RevitYear.ToString(CultureInfo.InvariantCulture), request.Channel, "ribbon.catalog.xml");
            string expectedExistingCatalog = null;
            // Remembered before staging so the result can report whether this run created the
            // first catalog.
            bool catalogIsFresh = !File.Exists(catalogPath);
            if (!catalogIsFresh)
            {
                // The installed catalog is held to the same signature and field rules. Its
                // envelope hash is kept so StageCatalog can detect a change between this check and
                // the swap.
                Catalog existing = ReadAndVerifyCatalog(catalogPath, request.Channel, request.RevitYear,
                    request.InstalledCoreVersion, trustedModulus, trustedExponent);
                RequirePreservedCatalog(existing, candidate, manifest.Tool.Id);
                expectedExistingCatalog = existing.EnvelopeSha256;
            }
            else if (!request.AllowFreshCatalog)
            {
                // With no installed catalog, a first-time write happens only when the caller set
                // AllowFreshCatalog.
                throw new InvalidOperationException("The installed ribbon catalog is missing; fresh activation was not explicitly authorized.");
            }

            string packagePath = Path.Combine(destinationRoot, "packages", request.RevitYear.ToString(CultureInfo.InvariantCulture), manifest.Tool.Id, manifest.Tool.Release);
            // Both targets must sit under the destination root, and no existing ancestor may be a
            // reparse point, before StagePackage or StageCatalog writes anything.
            EnsureSafeDestination(destinationRoot, packagePath);
            EnsureSafeDestination(destinationRoot, catalogPath);
            bool packageInstalled = StagePackage(runtimeRoot, packagePath, manifest.RuntimeFiles);
            string previousCatalogPath;
            bool catalogInstalled = StageCatalog(request.SignedCatalogPath, catalogPath, candidate.EnvelopeSha256,
                expectedExistingCatalog, out previousCatalogPath);
            return new LiveRibbonStageResult
            {
                PackageInstalled = packageInstalled,
                CatalogInstalled = catalogInstalled,
                CatalogWasFresh = catalogIsFresh,
                PackagePath = packagePath,
                CatalogPath = catalogPath,
                PreviousCatalogPath = previousCatalogPath
            };
        }

        /// <summary>
        /// Rejects the request before any file access. The only channels accepted are "stable" and
        /// "beta", years must fall in 2019 to 2100, and the installed core version must parse as a
        /// Version.
        /// </summary>
        private static void ValidateRequest(LiveRibbonStageRequest request)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            RequireText(request.BundleRoot, "bundle root", 1024);
            RequireText(request.SignedCatalogPath, "signed catalog path", 1024);
            RequireText(request.DestinationRoot, "destination root", 1024);
            RequireSha(request.ExpectedManifestSha256, "manifest hash");
            if (request.Channel != "stable" && request.Channel != "beta") { throw new InvalidDataException("The ribbon channel must be stable or beta."); }
            if (request.RevitYear < 2019 || request.RevitYear > 2100) { throw new InvalidDataException("The Revit year is invalid."); }
            Version installedCore;
            if (!Version.TryParse(request.InstalledCoreVersion, out installedCore)) { throw new InvalidDataException("The installed core version is invalid."); }
        }

        /// <summary>
        /// Reads the file within the manifest size limit, compares its SHA-256 with the expected
        /// hash, and only then deserializes it as JSON.
        /// </summary>
        private static PayloadManifest ReadVerifiedManifest(string path, string expectedSha256)
        {
            RequireSha(expectedSha256, "expected manifest hash");
            byte[] bytes = ReadBounded(path, MaximumManifestBytes);
            // Ordinal comparison works because RequireSha has already forced the expected value to
            // uppercase hex, the same form HashBytes returns.
            if (!string.Equals(HashBytes(bytes), expectedSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The frozen live-ribbon manifest hash does not match.");
            }
            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                {
                    return (PayloadManifest)new DataContractJsonSerializer(typeof(PayloadManifest)).ReadObject(stream);
                }
            }
            catch (Exception exception)
            {
                // Any deserializer failure becomes InvalidDataException, so callers see one error
                // type for bad input.
                throw new InvalidDataException("The live-ribbon payload manifest is invalid.", exception);
            }
        }

        /// <summary>
        /// Checks the manifest's own consistency: tool identity, compatible Revit range, text
        /// limits, icon names and hashes, a unique runtime inventory, and the assembly's presence
        /// in that inventory.
        /// </summary>
        private static void ValidateManifest(PayloadManifest manifest, int revitYear)
        {
            if (manifest == null || manifest.Tool == null || manifest.RuntimeFiles == null) { throw new InvalidDataException("The live-ribbon payload manifest is incomplete."); }
            ToolManifest tool = manifest.Tool;
            RequireToolId(tool.Id);
            // Manifests accepted here always describe a package tool on the experimental panel.
            // The catalog also allows built-in sources and the tools panel.
            if (tool.Source != "package" || tool.Panel != "experimental") { throw new InvalidDataException("The local test tool source or panel is invalid."); }
            ValidateVersion(tool.Release, 3, "release");
            ValidateVersion(tool.AssemblyVersion, 4, "assembly version");
            // For example, MinimumRevit 2022, MaximumRevit 2025 and year 2024 pass, while year
            // 2026 or a minimum of 0 is rejected.
            if (tool.MinimumRevit <= 0 || tool.MaximumRevit < tool.MinimumRevit || revitYear < tool.MinimumRevit || revitYear > tool.MaximumRevit)
            {
                throw new InvalidDataException("The local test package is incompatible with this Revit year.");
            }
            RequireSafeName(tool.AssemblyFile);
            RequireText(tool.AssemblyName, "assembly name", 160);
            RequireText(tool.EntryType, "entry type", 240);
            RequireSha(tool.AssemblySha256, "assembly hash");
            // The file name must be exactly the assembly name plus ".dll", with the same case. For
            // example, AssemblyName "Foo.Tools" requires AssemblyFile "Foo.Tools.dll".
            if (tool.AssemblyLength <= 0 || tool.AssemblyLength > MaximumRuntimeFileBytes || !string.Equals(tool.AssemblyFile, tool.AssemblyName + ".dll", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The package assembly identity is invalid.");
            }
            RequireText(tool.Text, "tool text", 80);
            RequireText(tool.ToolTip, "tool tip", 300);
            RequireText(tool.Description, "tool description", 1200);
            RequireSafeName(tool.LargeIcon);
            RequireSafeName(tool.LargeIconDark);
            RequireSafeName(tool.SmallIcon);
            RequireSafeName(tool.SmallIconDark);
            RequireSha(tool.LargeIconSha256, "large icon hash");
            RequireSha(tool.LargeIconDarkSha256, "large dark icon hash");
            RequireSha(tool.SmallIconSha256, "small icon hash");
            RequireSha(tool.SmallIconDarkSha256, "small dark icon hash");
            if (manifest.RuntimeFiles.Length == 0 || manifest.RuntimeFiles.Length > MaximumRuntimeFiles) { throw new InvalidDataException("The runtime file inventory is invalid."); }
            // Names are compared case-insensitively, so "a.dll" and "A.dll" count as duplicates.
            // VerifyRuntimeDirectory relies on this uniqueness when it compares file counts.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (RuntimeFile file in manifest.RuntimeFiles)
            {
                if (file == null) { throw new InvalidDataException("The runtime file inventory contains an empty entry."); }
                RequireSafeName(file.Name);
                RequireSha(file.Sha256, "runtime file hash");
                if (file.Length <= 0 || file.Length > MaximumRuntimeFileBytes || !names.Add(file.Name)) { throw new InvalidDataException("The runtime file inventory is invalid."); }
            }
            // At most one entry can match, because names were just made unique. The assembly's
            // listed length and hash must equal the tool's own assembly fields.
            RuntimeFile assembly = manifest.RuntimeFiles.SingleOrDefault(f => string.Equals(f.Name, tool.AssemblyFile, StringComparison.Ordinal));
            if (assembly == null || assembly.Length != tool.AssemblyLength || !string.Equals(assembly.Sha256, tool.AssemblySha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The assembly is not bound to the runtime inventory.");
            }
        }

        /// <summary>
        /// The envelope is an XML file containing a base64 payload and an RSA-SHA256 signature over
        /// the decoded payload bytes. Only after the signature verifies is the payload parsed as
        /// the ribbon catalog and every tool entry checked.
        /// </summary>
        private static Catalog ReadAndVerifyCatalog(string path, string channel, int revitYear, string installedCoreVersion, string trustedModulus, string trustedExponent)
        {
            byte[] envelopeBytes = ReadBounded(path, MaximumCatalogBytes);
            XmlDocument envelopeDocument = ParseXml(envelopeBytes);
            XmlElement envelope = envelopeDocument.DocumentElement;
            // The root must be <zalnetra-ribbon> with schemaVersion="1" as its only attribute.
            if (envelope == null || envelope.Name != "zalnetra-ribbon" || envelope.GetAttribute("schemaVersion") != "1" || envelope.Attributes.Count != 1)
            {
                throw new InvalidDataException("The signed ribbon envelope is unsupported.");
            }
            XmlElement payloadElement = SingleChild(envelope, "payload");
            XmlElement signatureElement = SingleChild(envelope, "signature");
            // There must be exactly two element children, payload and signature, each carrying
            // only its encoding or algorithm attribute. SingleChild has already rejected
            // duplicates of either one.
            if (ElementChildren(envelope).Count != 2 || payloadElement.Attributes.Count != 1 || signatureElement.Attributes.Count != 1
                || payloadElement.GetAttribute("encoding") != "base64"
                || signatureElement.GetAttribute("algorithm") != "RSA-SHA256")
            {
                throw new InvalidDataException("The signed ribbon envelope metadata is invalid.");
            }
            byte[] payload;
            byte[] signature;
            try
            {
                // Surrounding whitespace in the element text is trimmed before decoding. The
                // signature covers the decoded bytes, not the envelope text.
                payload = Convert.FromBase64String(payloadElement.InnerText.Trim());
                signature = Convert.FromBase64String(signatureElement.InnerText.Trim());
            }
            catch (FormatException exception) { throw new InvalidDataException("The ribbon signature encoding is invalid.", exception); }
            // An empty or oversized payload is rejected before verification. A verification
            // failure for any reason, including a malformed key or signature, shows up here as
            // false.
            if (payload.Length == 0 || payload.Length > MaximumCatalogBytes || !VerifySignature(payload, signature, trustedModulus, trustedExponent))
            {
                throw new InvalidDataException("The ribbon catalog signature is invalid.");
            }
            XmlDocument payloadDocument = ParseXml(payload);
            XmlElement root = payloadDocument.DocumentElement;
            // Nothing from the payload is parsed until the signature has verified. The root must
            // be <ribbon>, and every element child must be <tool>.
            if (root == null || root.Name != "ribbon" || ElementChildren(root).Any(e => e.Name != "tool")) { throw new InvalidDataException("The verified ribbon payload is invalid."); }
            RequireExactAttributes(root, new[] { "product", "channel", "revision", "minimumCore" });
            if (root.GetAttribute("product") != ProductName || root.GetAttribute("channel") != channel) { throw new InvalidDataException("The ribbon catalog product or channel is invalid."); }
            RequireText(root.GetAttribute("revision"), "catalog revision", 80);
            Version minimumCore;
            Version installedCore;
            // The catalog's minimumCore must not exceed the installed core version. For example,
            // minimumCore 2.1 with installed core 2.0.5 is rejected.
            if (!Version.TryParse(root.GetAttribute("minimumCore"), out minimumCore) || !Version.TryParse(installedCoreVersion, out installedCore) || minimumCore > installedCore)
            {
                throw new InvalidDataException("The ribbon catalog requires a different core version.");
            }
            // The hash covers the whole envelope file, so it can be compared directly with
            // HashFile results on disk.
            Catalog catalog = new Catalog { Revision = root.GetAttribute("revision"), Channel = channel, EnvelopeSha256 = HashBytes(envelopeBytes) };
            foreach (XmlElement element in ElementChildren(root))
            {
                string id = element.GetAttribute("id");
                RequireToolId(id);
                // HasChildNodes is true for text content as well as for elements, so a tool entry
                // must be an empty element.
                if (element.HasChildNodes) { throw new InvalidDataException("Ribbon tool entries must contain attributes only."); }
                ValidateCatalogTool(element, revitYear);
                // The duplicate check runs after per-entry validation. A repeated id is therefore
                // reported as a duplicate only when both entries are otherwise valid.
                if (catalog.Tools.ContainsKey(id)) { throw new InvalidDataException("The ribbon catalog contains duplicate tool ids."); }
                Dictionary<string, string> attributes = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (XmlAttribute attribute in element.Attributes) { attributes.Add(attribute.Name, attribute.Value); }
                catalog.Tools.Add(id, attributes);
            }
            return catalog;
        }

        /// <summary>
        /// Validates one tool element's attributes for the current Revit year. A built-in tool may
        /// have only the seven common attributes. A package tool also needs release, a Revit range,
        /// assembly identity fields and entry type, plus either all four icons with their hashes or
        /// none.
        /// </summary>
        private static void ValidateCatalogTool(XmlElement element, int revitYear)
        {
            string[] common = { "id", "source", "panel", "order", "text", "toolTip", "description" };
            string source = RequiredAttribute(element, "source");
            string panel = RequiredAttribute(element, "panel");
            if (panel != "tools" && panel != "experimental") { throw new InvalidDataException("The ribbon tool panel is invalid."); }
            // Order must be a canonical non-negative integer. Its value is checked here but not
            // kept.
            ParseCanonicalInt(RequiredAttribute(element, "order"), false, "tool order");
            RequireText(RequiredAttribute(element, "text"), "tool text", 80);
            RequireText(RequiredAttribute(element, "toolTip"), "tool tip", 300);
            RequireText(RequiredAttribute(element, "description"), "tool description", 1200);
            // Built-in tools stop here, so none of the package-only attributes may appear on them.
            if (source == "built-in") { RequireExactAttributes(element, common); return; }
            if (source != "package") { throw new InvalidDataException("The ribbon tool source is invalid."); }
            // Seven common attributes plus nine package ones make 16 required attributes. With
            // icons, the eight icon attributes raise the total to 24.
            List<string> expected = new List<string>(common) { "release", "minimumRevit", "maximumRevit", "assemblyFile", "assemblyName", "assemblyVersion", "assemblyLength", "assemblySha256", "entryType" };
            int minimum = ParseCanonicalInt(RequiredAttribute(element, "minimumRevit"), true, "minimum Revit year");
            int maximum = ParseCanonicalInt(RequiredAttribute(element, "maximumRevit"), true, "maximum Revit year");
            if (minimum > maximum || revitYear < minimum || revitYear > maximum) { throw new InvalidDataException("A ribbon package is incompatible with this Revit year."); }
            ValidateVersion(RequiredAttribute(element, "release"), 3, "release");
            ValidateVersion(RequiredAttribute(element, "assemblyVersion"), 4, "assembly version");
            string assemblyFile = RequiredAttribute(element, "assemblyFile");
            string assemblyName = RequiredAttribute(element, "assemblyName");
            RequireSafeName(assemblyFile);
            // The same name-plus-".dll" rule as in the manifest. Because assemblyName must match
            // AssemblyName, it cannot be empty.
            if (!assemblyFile.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || !AssemblyName.IsMatch(assemblyName) ||
                assemblyFile != assemblyName + ".dll" || !TypeName.IsMatch(RequiredAttribute(element, "entryType")))
            {
                throw new InvalidDataException("The ribbon package assembly identity is invalid.");
            }
            ParseCanonicalLong(RequiredAttribute(element, "assemblyLength"), "assembly length");
            RequireSha(RequiredAttribute(element, "assemblySha256"), "assembly hash");
            // Icons are all-or-nothing: if any one icon attribute appears, all four names and all
            // four hashes become required.
            bool hasIcons = element.HasAttribute("largeIcon") || element.HasAttribute("largeIconDark") || element.HasAttribute("smallIcon") || element.HasAttribute("smallIconDark");
            if (hasIcons)
            {
                string[] iconNames = { "largeIcon", "largeIconDark", "smallIcon", "smallIconDark" };
                string[] iconHashes = { "largeIconSha256", "largeIconDarkSha256", "smallIconSha256", "smallIconDarkSha256" };
                foreach (string name in iconNames) { RequireSafeName(RequiredAttribute(element, name)); expected.Add(name); }
                foreach (string name in iconHashes) { RequireSha(RequiredAttribute(element, name), "icon hash"); expected.Add(name); }
            }
            // After the loops, the element must have exactly the expected set, no more and no
            // fewer.
            RequireExactAttributes(element, expected);
        }

        /// <summary>
        /// The catalog entry for the manifest's tool id must equal ToolFields(tool) exactly. That
        /// dictionary always holds 24 keys, so the matching catalog entry must be a package tool
        /// that includes icon attributes.
        /// </summary>
        private static void RequireManifestTool(Catalog candidate, ToolManifest tool)
        {
            Dictionary<string, string> catalogTool;
            if (!candidate.Tools.TryGetValue(tool.Id, out catalogTool)) { throw new InvalidDataException("The signed full catalog does not include the requested package tool."); }
            Dictionary<string, string> expected = ToolFields(tool);
            if (!SameFields(catalogTool, expected)) { throw new InvalidDataException("The signed catalog package entry does not match the frozen manifest."); }
        }

        /// <summary>
        /// Every tool already installed must still be in the candidate. Each one other than the
        /// target tool must be unchanged. The candidate may add tools, and it may change the
        /// target's entry.
        /// </summary>
        private static void RequirePreservedCatalog(Catalog existing, Catalog candidate, string targetToolId)
        {
            Dictionary<string, string> candidateTool;
            foreach (KeyValuePair<string, Dictionary<string, string>> pair in existing.Tools)
            {
                if (!candidate.Tools.TryGetValue(pair.Key, out candidateTool)) { throw new InvalidDataException("The candidate catalog removes installed tool " + pair.Key + "."); }
                if (pair.Key != targetToolId && !SameFields(pair.Value, candidateTool)) { throw new InvalidDataException("The candidate catalog changes installed tool " + pair.Key + "."); }
            }
        }

        /// <summary>
        /// Returns false when the release folder already exists and verifies against the inventory,
        /// so a rerun changes nothing. Otherwise it copies into a sibling staging folder, verifies
        /// the copies, and moves that folder into place in one step.
        /// </summary>
        private static bool StagePackage(string source, string destination, RuntimeFile[] files)
        {
            string parent = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(parent);
            // The parent is created first so its ancestry can be checked for reparse points before
            // any folder beneath it is read or written.
            RejectReparseAncestors(parent);
            if (Directory.Exists(destination))
            {
                VerifyRuntimeDirectory(destination, files);
                return false;
            }
            // A random suffix keeps the staging folder unique and next to the destination, on the
            // same volume as the Directory.Move that follows.
            string staging = destination + ".staging-" + Guid.NewGuid().ToString("N");
            try
            {
                Directory.CreateDirectory(staging);
                foreach (RuntimeFile file in files)
                {
                    // Overwrite is off, so a file already present in the new staging folder makes
                    // the copy throw instead of being replaced.
                    File.Copy(Path.Combine(source, file.Name), Path.Combine(staging, file.Name), false);
                }
                // The copies are re-hashed after copying, so source files changed since the
                // earlier check cannot reach the destination.
                VerifyRuntimeDirectory(staging, files);
                Directory.Move(staging, destination);
                return true;
            }
            finally { if (Directory.Exists(staging)) { Directory.Delete(staging, true); } }
        }

        /// <summary>
        /// Returns false when the destination already holds the exact verified envelope. Otherwise
        /// it copies the source to a staging file and confirms the copy's hash. It then either
        /// places the file fresh or swaps it for the installed catalog, which must still hash to
        /// the value verified earlier. After a swap, previousCatalogPath names the backup.
        /// </summary>
        private static bool StageCatalog(string source, string destination, string expectedCandidateHash, string expectedExistingHash, out string previousCatalogPath)
        {
            previousCatalogPath = null;
            // An installed catalog identical to the candidate means nothing needs doing, and
            // previousCatalogPath stays null.
            if (File.Exists(destination) && string.Equals(HashFile(destination), expectedCandidateHash, StringComparison.Ordinal)) { return false; }
            string parent = Path.GetDirectoryName(destination);
            Directory.CreateDirectory(parent);
            RejectReparseAncestors(parent);
            string staging = destination + ".staging-" + Guid.NewGuid().ToString("N");
            try
            {
                File.Copy(source, staging, false);
                // Re-hashing the staged copy confirms it is byte-for-byte the envelope whose
                // signature was verified, even if the source changed since then.
                if (!string.Equals(HashFile(staging), expectedCandidateHash, StringComparison.Ordinal)) { throw new IOException("The staged ribbon catalog does not match the catalog bytes that were verified."); }
                if (expectedExistingHash == null)
                {
                    // A null expected hash means no catalog existed when the check ran. A catalog
                    // appearing since then aborts the run instead of being overwritten.
                    if (File.Exists(destination)) { throw new IOException("The ribbon catalog appeared during fresh installation; nothing was replaced."); }
                    File.Move(staging, destination);
                }
                else
                {
                    // The installed file must still hash to what was verified. Otherwise a
                    // concurrent change would be replaced without its content having been checked.
                    if (!File.Exists(destination) || !string.Equals(HashFile(destination), expectedExistingHash, StringComparison.Ordinal)) { throw new IOException("The installed ribbon catalog changed during staging; nothing was replaced."); }
                    // The backup name embeds the first 16 hex characters of the replaced catalog's
                    // hash. For example, a hash starting "ABCDEF0123456789" gives
                    // "ribbon.catalog.xml.rollback-ABCDEF0123456789.xml" next to the catalog.
                    string rollback = destination + ".rollback-" + expectedExistingHash.Substring(0, 16) + ".xml";
                    if (File.Exists(rollback))
                    {
                        // An existing backup with the same hash already preserves this content, so
                        // the swap skips making another backup. A backup with different content
                        // stops the run.
                        if (!string.Equals(HashFile(rollback), expectedExistingHash, StringComparison.Ordinal)) { throw new IOException("The catalog rollback slot is occupied by different content."); }
                        File.Replace(staging, destination, null, true);
                    }
                    else { File.Replace(staging, destination, rollback, true); }
                    previousCatalogPath = rollback;
                }
                return true;
            }
            finally { if (File.Exists(staging)) { File.Delete(staging); } }
        }

        /// <summary>
        /// The folder must hold exactly the inventory: no subfolders, the same number of files, and
        /// each listed file present, not a reparse point, with the listed length and SHA-256. Since
        /// names are unique, equal counts plus every name found means no extra files.
        /// </summary>
        private static void VerifyRuntimeDirectory(string path, RuntimeFile[] files)
        {
            if (!Directory.Exists(path)) { throw new DirectoryNotFoundException("Runtime package directory not found: " + path); }
            RejectReparseAncestors(path);
            string[] entries = Directory.GetFiles(path, "*", SearchOption.TopDirectoryOnly);
            if (Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly).Length != 0 || entries.Length != files.Length)
            {
                throw new InvalidDataException("The runtime package contains unexpected files or directories.");
            }
            foreach (RuntimeFile expected in files)
            {
                string file = Path.Combine(path, expected.Name);
                FileInfo info = new FileInfo(file);
                // The length is compared before hashing, so a size mismatch fails without reading
                // the whole file.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != expected.Length || !string.Equals(HashFile(file), expected.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Runtime file integrity failed: " + expected.Name + ".");
                }
            }
        }

        private static void EnsureSafeDestination(string root, string path)
        {
            // A trailing separator is appended so that, for example, root "C:\Dest" does not
            // accept "C:\DestOther\x"; only paths under "C:\Dest\" pass. The comparison ignores
            // case.
            string normalizedRoot = FullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = FullPath(path);
            if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("The live-ribbon destination escapes its approved root."); }
            // Only existing ancestors of the target are checked; the target itself may not exist
            // yet.
            RejectReparseAncestors(Path.GetDirectoryName(full));
        }

        /// <summary>
        /// Walks from the path up to the volume root and throws at the first existing directory
        /// marked as a reparse point. Directories that do not exist yet are skipped.
        /// </summary>
        private static void RejectReparseAncestors(string path)
        {
            string current = FullPath(path);
            while (!string.IsNullOrEmpty(current))
            {
                if (Directory.Exists(current) && (new DirectoryInfo(current).Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("A live-ribbon path traverses a reparse point: " + current); }
                DirectoryInfo parent = Directory.GetParent(current);
                current = parent == null ? null : parent.FullName;
            }
        }

        /// <summary>
        /// Builds the manifest tool's expected catalog attributes, with numbers written in
        /// invariant culture to match the canonical integers the catalog must use. All 24 keys are
        /// always present, icon fields included.
        /// </summary>
        private static Dictionary<string, string> ToolFields(ToolManifest tool)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "id", tool.Id }, { "source", tool.Source }, { "panel", tool.Panel }, { "order", tool.Order.ToString(CultureInfo.InvariantCulture) },
                { "text", tool.Text }, { "toolTip", tool.ToolTip }, { "description", tool.Description }, { "release", tool.Release },
                { "minimumRevit", tool.MinimumRevit.ToString(CultureInfo.InvariantCulture) }, { "maximumRevit", tool.MaximumRevit.ToString(CultureInfo.InvariantCulture) },
                { "assemblyFile", tool.AssemblyFile }, { "assemblyName", tool.AssemblyName }, { "assemblyVersion", tool.AssemblyVersion },
                { "assemblyLength", tool.AssemblyLength.ToString(CultureInfo.InvariantCulture) }, { "assemblySha256", tool.AssemblySha256 }, { "entryType", tool.EntryType },
                { "largeIcon", tool.LargeIcon }, { "largeIconDark", tool.LargeIconDark }, { "smallIcon", tool.SmallIcon }, { "smallIconDark", tool.SmallIconDark },
                { "largeIconSha256", tool.LargeIconSha256 }, { "largeIconDarkSha256", tool.LargeIconDarkSha256 }, { "smallIconSha256", tool.SmallIconSha256 }, { "smallIconDarkSha256", tool.SmallIconDarkSha256 }
            };
        }

        /// <summary>
        /// Equal counts plus every left key found in right with an ordinally equal value means both
        /// dictionaries hold the same pairs. Two null values count as equal.
        /// </summary>
        private static bool SameFields(Dictionary<string, string> left, Dictionary<string, string> right)
        {
            return left.Count == right.Count && left.All(item => right.ContainsKey(item.Key) && string.Equals(item.Value, right[item.Key], StringComparison.Ordinal));
        }

        /// <summary>
        /// Imports the base64 modulus and exponent as a public key and checks the signature over
        /// the payload using SHA-256. Any exception, such as bad base64 or a rejected key, returns
        /// false instead of propagating.
        /// </summary>
        private static bool VerifySignature(byte[] payload, byte[] signature, string modulus, string exponent)
        {
            try
            {
                CspParameters parameters = new CspParameters { ProviderType = 24 };
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(parameters))
                {
                    // Keeps the imported public key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(modulus), Exponent = Convert.FromBase64String(exponent) });
                    return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch { return false; }
        }

        private static XmlDocument ParseXml(byte[] bytes)
        {
            // DTDs are prohibited and there is no resolver, so no external entities or documents
            // are loaded. Comments and whitespace-only nodes are dropped, so they do not count as
            // children or change the child-element checks.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
                MaxCharactersInDocument = MaximumCatalogBytes, IgnoreComments = true, IgnoreWhitespace = true };
            XmlDocument document = new XmlDocument { XmlResolver = null };
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                document.Load(reader);
            }
            return document;
        }

        /// <summary>
        /// Requires exactly one direct element child with the given name. Zero or several matches
        /// both count as an incomplete envelope.
        /// </summary>
        private static XmlElement SingleChild(XmlElement parent, string name)
        {
            List<XmlElement> matches = ElementChildren(parent).Where(e => e.Name == name).ToList();
            if (matches.Count != 1) { throw new InvalidDataException("The signed ribbon envelope is incomplete."); }
            return matches[0];
        }

        /// <summary>
        /// Returns only element children, skipping text and other node kinds, in document order.
        /// </summary>
        private static List<XmlElement> ElementChildren(XmlElement parent)
        {
            List<XmlElement> children = new List<XmlElement>();
            foreach (XmlNode node in parent.ChildNodes) { if (node is XmlElement) { children.Add((XmlElement)node); } }
            return children;
        }

        /// <summary>
        /// A missing attribute and a blank one are treated the same, so callers never receive an
        /// empty or whitespace-only value.
        /// </summary>
        private static string RequiredAttribute(XmlElement element, string name)
        {
            if (!element.HasAttribute(name) || string.IsNullOrWhiteSpace(element.GetAttribute(name))) { throw new InvalidDataException("The ribbon catalog is missing " + name + "."); }
            return element.GetAttribute(name);
        }

        /// <summary>
        /// The attribute count must equal the number of distinct expected names, and every
        /// attribute must be one of them. Together the two checks mean the set is exact. Duplicate
        /// names in the expected list are merged by the HashSet.
        /// </summary>
        private static void RequireExactAttributes(XmlElement element, IEnumerable<string> expected)
        {
            HashSet<string> allowed = new HashSet<string>(expected, StringComparer.Ordinal);
            if (element.Attributes.Count != allowed.Count) { throw new InvalidDataException("The ribbon tool contains missing or unsupported metadata."); }
            foreach (XmlAttribute attribute in element.Attributes) { if (!allowed.Contains(attribute.Name)) { throw new InvalidDataException("The ribbon tool contains unsupported metadata."); } }
        }

        /// <summary>
        /// NumberStyles.None rejects signs and whitespace. The round-trip check rejects leading
        /// zeros, so "007" fails while "7" passes. With positive set the minimum is 1, otherwise 0.
        /// </summary>
        private static int ParseCanonicalInt(string value, bool positive, string field)
        {
            int parsed;
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < (positive ? 1 : 0) || parsed.ToString(CultureInfo.InvariantCulture) != value)
            {
                throw new InvalidDataException("The ribbon " + field + " is invalid.");
            }
            return parsed;
        }

        /// <summary>
        /// Same canonical rules as ParseCanonicalInt, limited to 1 through the runtime file
        /// ceiling.
        /// </summary>
        private static long ParseCanonicalLong(string value, string field)
        {
            long parsed;
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed <= 0 || parsed > MaximumRuntimeFileBytes || parsed.ToString(CultureInfo.InvariantCulture) != value)
            {
                throw new InvalidDataException("The ribbon " + field + " is invalid.");
            }
            return parsed;
        }

        private static byte[] ReadBounded(string path, int maximum)
        {
            FileInfo info = new FileInfo(path);
            // Empty files, files over the limit and files marked as reparse points are rejected
            // before any bytes are read.
            if (!info.Exists || info.Length <= 0 || info.Length > maximum || (info.Attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException("A required live-ribbon file is missing or outside its size boundary."); }
            return File.ReadAllBytes(info.FullName);
        }

        /// <summary>
        /// Produces 64 uppercase hex characters with no separators, the form every Sha256-validated
        /// value must have. Sharing read access lets other readers open the file at the same time.
        /// </summary>
        private static string HashFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty); }
        }

        private static string HashBytes(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty); }
        }

        /// <summary>
        /// Uppercases before hashing, so inputs that differ only in letter case give the same hash.
        /// </summary>
        private static string HashText(string text)
        {
            return HashBytes(Encoding.UTF8.GetBytes(text.ToUpperInvariant()));
        }

        private static string FullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// On top of the pattern, any ".." sequence is rejected, so "a..b.dll" fails as well.
        /// </summary>
        private static void RequireSafeName(string value)
        {
            if (string.IsNullOrEmpty(value) || !SafeName.IsMatch(value) || value.Contains("..")) { throw new InvalidDataException("The live-ribbon manifest contains an unsafe file name."); }
        }

        private static void RequireToolId(string value)
        {
            // Ids are limited to 80 characters on top of the lowercase segment pattern.
            if (string.IsNullOrEmpty(value) || value.Length > 80 || !ToolId.IsMatch(value)) { throw new InvalidDataException("The live-ribbon tool id is invalid."); }
        }

        private static void RequireSha(string value, string field)
        {
            if (string.IsNullOrEmpty(value) || !Sha256.IsMatch(value)) { throw new InvalidDataException("The " + field + " is invalid."); }
        }

        private static void RequireText(string value, string field, int maximum)
        {
            // Rejects null, blank, over-long and NUL-containing text.
            if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.IndexOf('\0') >= 0) { throw new InvalidDataException("The " + field + " is invalid."); }
        }

        private static void ValidateVersion(string value, int parts, string field)
        {
            string[] pieces = (value ?? string.Empty).Split('.');
            if (pieces.Length != parts) { throw new InvalidDataException("The " + field + " is invalid."); }
            foreach (string piece in pieces)
            {
                int parsed;
                if (!int.TryParse(piece, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed < 0 || parsed > 65535 || parsed.ToString(CultureInfo.InvariantCulture) != piece)
                {
                    throw new InvalidDataException("The " + field + " is invalid."); 
                }
            }
        }
    }
}
