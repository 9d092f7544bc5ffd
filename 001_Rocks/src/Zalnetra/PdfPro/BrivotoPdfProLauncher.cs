/*
 * Finds the bundled BRIVOTO.PdfPro.exe component, proves that its manifest and file hashes match
 * what this launcher expects, and starts it with a JSON request file. OpenFromComponent builds and
 * validates the request, and Prepare runs ValidateComponent and ValidateRuntimeFiles before any
 * process starts. The request is written into the temp launch folder under a 32-digit GUID name.
 * In the receiving process, Consume accepts only a file of that exact shape in that folder, reads
 * and validates it, then deletes it so each request is read once. The raster and vector contracts
 * reuse Prepare and replace its arguments.
 */
using System.Diagnostics;

namespace Zalnetra.PdfPro {
    /// <summary>
    /// Locates, verifies and starts the bundled BRIVOTO.PdfPro.exe, and hands each job to it through a
    /// request file in the temp "launch" folder.
    /// </summary>
    internal static class BrivotoPdfProLauncher {
        internal static void Open(System.Collections.Generic.IEnumerable<string> files, string purpose, bool lightTheme) {
            // Uses whichever directory InstalledComponentDirectory resolves at call time; all
            // validation happens later, inside Prepare.
            OpenFromComponent(InstalledComponentDirectory, files, purpose, lightTheme);
        }

        /// <summary>
        /// Validation comes first so a missing or altered component throws before any start info
        /// exists; the returned info carries --launch-v1 plus the quoted request path, and callers
        /// may replace those arguments.
        /// </summary>
        internal static ProcessStartInfo Prepare(string component, string requestPath) {
            ValidateComponent(component);
            // Made absolute after validation so the executable path and the working directory do
            // not depend on the caller's current directory.
            component = System.IO.Path.GetFullPath(component);
            return new ProcessStartInfo(
                System.IO.Path.Combine(component, "BRIVOTO.PdfPro.exe"),
                "--launch-v1 " + PdfProLaunchContract.QuoteArgument(requestPath)) {
                UseShellExecute = false,
                WorkingDirectory = component,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// Checks run cheapest first: both files must exist, the manifest is read with a 4 MiB cap,
        /// its fields must match exactly, and only then are runtime files hashed. The parsed
        /// manifest is returned so callers such as RequireVectorComponent can inspect more fields.
        /// </summary>
        internal static PdfProComponentManifest ValidateComponent(string component) {
            component = System.IO.Path.GetFullPath(component);
            string executable = System.IO.Path.Combine(component, "BRIVOTO.PdfPro.exe");
            string manifestPath = System.IO.Path.Combine(component, "component-manifest.json");
            if (!System.IO.File.Exists(executable) || !System.IO.File.Exists(manifestPath)) {
                throw new System.IO.FileNotFoundException(
                    "The bundled BRIVOTO PDF Pro component is missing. The PDF file is preserved; repair or update the ZENTANOR package.");
            }
            var manifest = PdfProLaunchContract.Read<PdfProComponentManifest>(manifestPath, 4 * 1024 * 1024L);
            // Every field must match exactly except MaximumRasterPixels, which may lie anywhere
            // from 0 to 128,000,000 inclusive; a manifest flagged EngineeringDevelopment is
            // refused even when everything else matches.
            if (manifest.SchemaVersion != 1 ||
                manifest.LaunchSchemaVersion != 1 ||
                manifest.Product != "BRIVOTO PDF Pro" ||
                manifest.Executable != "BRIVOTO.PdfPro.exe" ||
                manifest.Version != "0.1.5" ||
                manifest.Files == null ||
                manifest.EngineeringDevelopment ||
                manifest.MaximumRasterPixels < 0 ||
                manifest.MaximumRasterPixels > 128000000L) {
                throw new System.IO.InvalidDataException(
                    "The bundled PDF component and launch contract do not match.");
            }
            ValidateRuntimeFiles(component, manifest);
            return manifest;
        }

        private static void ValidateRuntimeFiles(string component, PdfProComponentManifest manifest) {
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            // The trailing separator stops a sibling folder from passing the prefix test: with
            // component C:\A\PdfPro the prefix is C:\A\PdfPro\, so an entry ../PdfProX/a.dll that
            // resolves to C:\A\PdfProX\a.dll fails.
            string rootPrefix = component.TrimEnd(System.IO.Path.DirectorySeparatorChar) +
                System.IO.Path.DirectorySeparatorChar;
            // Written with forward slashes because each manifest entry is compared after its
            // resolved relative path is converted to '/' form; every one of these must be listed
            // and hashed.
            string[] mandatory = {
                "BRIVOTO.PdfPro.exe", "BRIVOTO.PdfPro.exe.config", "native/pdfium.dll",
                "native/qpdf/qpdf30.dll", "Sansation_Regular.ttf", "Sansation_Bold.ttf",
                "native/qpdf/concrt140.dll", "native/qpdf/msvcp140.dll",
                "native/qpdf/msvcp140_1.dll", "native/qpdf/msvcp140_2.dll",
                "native/qpdf/msvcp140_atomic_wait.dll", "native/qpdf/msvcp140_codecvt_ids.dll",
                "native/qpdf/vcruntime140.dll", "native/qpdf/vcruntime140_1.dll"
            };
            foreach (var file in manifest.Files) {
                // Rejects null entries, blank paths, rooted paths and any colon, so drive-relative
                // forms such as C:x never reach Path.Combine.
                if (file == null || string.IsNullOrWhiteSpace(file.Path) ||
                    System.IO.Path.IsPathRooted(file.Path) || file.Path.Contains(":")) {
                    throw new System.IO.InvalidDataException(
                        "Invalid path in the PDF component manifest.");
                }
                // GetFullPath collapses .. and . segments, so the prefix test below judges where
                // the file really resolves, not how the entry is spelled.
                string absolute = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    component, file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                // seen holds resolved paths and ignores case, so native/PDFIUM.dll and
                // native/./pdfium.dll count as the same file and the second one is refused.
                if (!absolute.StartsWith(rootPrefix, System.StringComparison.OrdinalIgnoreCase) ||
                    !seen.Add(absolute)) {
                    throw new System.IO.InvalidDataException(
                        "Duplicate or escaping PDF component path.");
                }
                // Rebuilt from the resolved path, so native/./pdfium.dll becomes native/pdfium.dll
                // before the mandatory lookup.
                string relative = absolute.Substring(rootPrefix.Length).Replace('\\', '/');
                bool mandatoryRuntime = System.Linq.Enumerable.Contains(
                    mandatory, relative, System.StringComparer.OrdinalIgnoreCase);
                bool font = relative.EndsWith(".ttf", System.StringComparison.OrdinalIgnoreCase);
                bool vectorPayload = relative.Equals(
                    "HiraokaHyperTools.PdfSharp-WPF.dll",
                    System.StringComparison.OrdinalIgnoreCase) ||
                    relative.Equals(
                        "HiraokaHyperTools.PdfSharp.Xps.dll",
                        System.StringComparison.OrdinalIgnoreCase);
                // Only mandatory runtime files, fonts at any depth and the two vector DLLs are
                // hashed; other listed files get the path checks above but no hash check.
                if (!mandatoryRuntime && !font && !vectorPayload) continue;
                using (var input = System.IO.File.OpenRead(absolute))
                using (var sha = System.Security.Cryptography.SHA256.Create()) {
                    // Produces uppercase hex without dashes and compares it ignoring case; an
                    // entry with no Sha256 never equals the digest, so it fails.
                    string actual = System.BitConverter.ToString(sha.ComputeHash(input))
                        .Replace("-", "");
                    if (!string.Equals(actual, file.Sha256,
                        System.StringComparison.OrdinalIgnoreCase)) {
                        throw new System.IO.InvalidDataException(
                            "The bundled PDF runtime failed its integrity check: " + relative);
                    }
                }
            }
            // Resolves names the same way as the loop, so spelling differences in the manifest do
            // not matter; without this pass, a mandatory file left out of the manifest would never
            // be hashed.
            foreach (string required in mandatory) {
                string absolute = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    component, required.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                if (!seen.Contains(absolute)) {
                    throw new System.IO.InvalidDataException(
                        "A required PDF runtime file is not listed: " + required);
                }
            }
            // Scans only *.ttf files directly in the component folder. Each one must be a listed
            // entry, which means it was hashed above. GetFiles returns absolute paths here because
            // component is absolute, so they match entries in seen.
            foreach (string font in System.IO.Directory.GetFiles(component, "*.ttf")) {
                if (!seen.Contains(font)) {
                    throw new System.IO.InvalidDataException(
                        "An unlisted PDF runtime font was found.");
                }
            }
        }

        /// <summary>
        /// Resolution order: a PdfPro.component file beside this assembly wins and is passed to
        /// PdfProBundledComponent.Resolve. Next comes a PdfPro folder two levels above the
        /// assembly, used only if it holds a manifest. Otherwise the PdfPro folder beside the
        /// assembly is returned without any existence check.
        /// </summary>
        internal static string InstalledComponentDirectory {
            get {
                string addin = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                string compressedComponent = System.IO.Path.Combine(addin, "PdfPro.component");
                if (System.IO.File.Exists(compressedComponent)) {
                    return PdfProBundledComponent.Resolve(compressedComponent);
                }
                string sibling = System.IO.Path.Combine(addin, "PdfPro");
                string packageRoot = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(addin, "..", ".."));
                string packaged = System.IO.Path.Combine(packageRoot, "PdfPro");
                if (System.IO.File.Exists(
                    System.IO.Path.Combine(packaged, "component-manifest.json"))) {
                    return packaged;
                }
                return sibling;
            }
        }

        /// <summary>
        /// The compressed component file alone counts as installed, without being resolved or
        /// validated; otherwise the resolved directory needs both the executable and the manifest.
        /// No hashing happens here, so true does not mean ValidateComponent will pass.
        /// </summary>
        internal static bool IsInstalled {
            get {
                string addin = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (System.IO.File.Exists(
                    System.IO.Path.Combine(addin, "PdfPro.component"))) {
                    return true;
                }
                string directory = InstalledComponentDirectory;
                return System.IO.File.Exists(System.IO.Path.Combine(directory, "BRIVOTO.PdfPro.exe")) &&
                    System.IO.File.Exists(System.IO.Path.Combine(
                        directory, "component-manifest.json"));
            }
        }

        /// <summary>
        /// Runs full validation, then requires VectorExportVersion 1 and both vector DLLs listed
        /// under exactly these paths, ignoring case; an entry spelled ./name does not count here.
        /// </summary>
        internal static void RequireVectorComponent(string component) {
            var manifest = ValidateComponent(component);
            string[] required = { "HiraokaHyperTools.PdfSharp-WPF.dll", "HiraokaHyperTools.PdfSharp.Xps.dll" };
            if (manifest.VectorExportVersion != 1 ||
                System.Linq.Enumerable.Any(required, name => !System.Linq.Enumerable.Any(
                    manifest.Files, file => string.Equals(file.Path, name,
                        System.StringComparison.OrdinalIgnoreCase)))) {
                throw new System.IO.InvalidDataException(
                    "Update ZENTANOR to install its vector PDF component. This older component only supports image-based PDF export.");
            }
        }

        internal static void OpenFromComponent(string component,
            System.Collections.Generic.IEnumerable<string> files, string purpose, bool lightTheme) {
            // File names are deduplicated ignoring case before validation, so the same PDF passed
            // twice opens once.
            var request = new PdfProLaunchRequest {
                Purpose = purpose,
                Files = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Distinct(files, System.StringComparer.OrdinalIgnoreCase)),
                HostTheme = lightTheme ? "light" : "dark"
            };
            // Validated before anything touches disk, so a bad request leaves no file behind.
            PdfProLaunchContract.Validate(request);
            string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZALNETRA",
                "BRIVOTO PDF Pro", "launch");
            System.IO.Directory.CreateDirectory(root);
            // The N format gives 32 hex digits with no dashes, the only name shape Consume
            // accepts.
            string requestPath = System.IO.Path.Combine(root, System.Guid.NewGuid().ToString("N") + ".json");
            try {
                // Prepare runs before Write so a missing or failing component throws before the
                // request file exists.
                var startInfo = Prepare(component, requestPath);
                PdfProLaunchContract.Write(requestPath, request);
                // The process handle is disposed without waiting; on success the request file
                // stays for the worker to Consume and delete.
                using (var process = System.Diagnostics.Process.Start(startInfo)) {
                    if (process == null) {
                        throw new System.IO.IOException(
                            "BRIVOTO PDF Pro did not start.");
                    }
                }
            } catch {
                // Any failure once the name is chosen, including a throw from Prepare, removes the
                // request file if it was written, then rethrows the original exception.
                if (System.IO.File.Exists(requestPath)) {
                    System.IO.File.Delete(requestPath);
                }
                throw;
            }
        }

        /// <summary>
        /// Reads the request with a 64 KiB cap, validates it and only then deletes it, so each
        /// request can be consumed once; if reading or validation throws, the file stays in place.
        /// </summary>
        internal static PdfProLaunchRequest Consume(string requestPath) {
            string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "launch"))
                + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(requestPath);
            System.Guid requestId;
            // StartsWith alone would admit nested folders, so the parent directory must equal the
            // root exactly: launch\sub\<guid>.json fails while launch\<guid>.json passes. The
            // extension test is case-sensitive, so .JSON is refused.
            if (!full.StartsWith(root, System.StringComparison.OrdinalIgnoreCase) ||
                System.IO.Path.GetDirectoryName(full) + System.IO.Path.DirectorySeparatorChar != root ||
                !System.Guid.TryParseExact(
                    System.IO.Path.GetFileNameWithoutExtension(full),
                    "N", out requestId) ||
                System.IO.Path.GetExtension(full) != ".json") {
                throw new System.IO.InvalidDataException(
                    "The launch request is outside the owned handoff directory.");
            }
            var request = PdfProLaunchContract.Read<PdfProLaunchRequest>(full, 64 * 1024);
            PdfProLaunchContract.Validate(request);
            System.IO.File.Delete(full);
            return request;
        }
    }
}
