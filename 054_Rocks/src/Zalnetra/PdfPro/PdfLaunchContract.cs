/*
 * Starts the bundled PDF component as a separate process and hands it work through JSON files in
 * temp folders. BrivotoPdfProLauncher locates the component and checks its manifest and
 * runtime-file hashes. It then writes a launch request into a handoff folder and starts the
 * executable with that file's path. On the receiving side, Consume checks the path, reads and
 * validates the request, then deletes it. PdfRasterProcessContract runs the same executable in
 * raster mode on a per-job folder and waits up to five minutes. It reports failure through the
 * exit code, a missing output or an error file.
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
    internal static class BrivotoPdfProLauncher {
        internal static void Open(IEnumerable<string> files, string purpose, bool lightTheme) {
            OpenFromComponent(InstalledComponentDirectory, files, purpose, lightTheme);
        }

        /// <summary>
        /// The component is validated before the start info is built, so one that fails its
        /// manifest or hash checks throws here. The request path is passed quoted after the
        /// launch-mode switch, and the working directory is the component folder.
        /// </summary>
        internal static ProcessStartInfo Prepare(string component, string requestPath) {
            ValidateComponent(component);
            component = Path.GetFullPath(component);
            return new ProcessStartInfo(Path.Combine(component, "BRIVOTO.PdfPro.exe"),
                "--launch-v1 " + PdfProLaunchContract.QuoteArgument(requestPath)) {
                UseShellExecute = false, WorkingDirectory = component, CreateNoWindow = true
            };
        }

        internal static PdfProComponentManifest ValidateComponent(string component) {
            component = Path.GetFullPath(component);
            string exe = Path.Combine(component, "BRIVOTO.PdfPro.exe");
            string manifestPath = Path.Combine(component, "component-manifest.json");
            if (!File.Exists(exe) || !File.Exists(manifestPath))
                throw new FileNotFoundException("The bundled BRIVOTO PDF Pro component is missing. The PDF file is preserved; repair or update the ZENTANOR package.");
            var manifest = PdfProLaunchContract.Read<PdfProComponentManifest>(manifestPath, 4 * 1024 * 1024);
            // Each field must equal the exact value this host expects. The development-engineering
            // flag must be off, and the raster pixel limit must lie between 0 and 128,000,000.
            if (manifest.SchemaVersion != 1 || manifest.LaunchSchemaVersion != 1 || manifest.Product != "BRIVOTO PDF Pro" || manifest.Executable != "BRIVOTO.PdfPro.exe" || manifest.Version != "0.1.3"
                || manifest.Files == null || manifest.EngineeringDevelopment || manifest.MaximumRasterPixels < 0 || manifest.MaximumRasterPixels > 128000000L)
                throw new InvalidDataException("The bundled PDF component and launch contract do not match.");
            ValidateRuntimeFiles(component, manifest);
            return manifest;
        }

        private static void ValidateRuntimeFiles(string component, PdfProComponentManifest manifest) {
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The trailing separator stops the prefix test below from accepting a sibling folder
            // whose name begins with the component folder's name.
            string root = component.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var required = new[] { "BRIVOTO.PdfPro.exe", "BRIVOTO.PdfPro.exe.config", "native/pdfium.dll", "native/qpdf/qpdf30.dll",
                "Sansation_Regular.ttf", "Sansation_Bold.ttf", "native/qpdf/concrt140.dll", "native/qpdf/msvcp140.dll",
                "native/qpdf/msvcp140_1.dll", "native/qpdf/msvcp140_2.dll", "native/qpdf/msvcp140_atomic_wait.dll",
                "native/qpdf/msvcp140_codecvt_ids.dll", "native/qpdf/vcruntime140.dll", "native/qpdf/vcruntime140_1.dll" };
            foreach (var file in manifest.Files) {
                // Entries must be non-empty relative paths without a colon. Once resolved, each
                // must stay inside the component folder and appear only once, compared
                // case-insensitively on the full path.
                if (file == null || string.IsNullOrWhiteSpace(file.Path) || Path.IsPathRooted(file.Path) || file.Path.Contains(":"))
                    throw new InvalidDataException("Invalid path in the PDF component manifest.");
                string path = Path.GetFullPath(Path.Combine(component, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !listed.Add(path))
                    throw new InvalidDataException("Duplicate or escaping PDF component path.");
                string relative = path.Substring(root.Length).Replace('\\', '/');
                // Only runtime files are hashed: the required list, any .ttf font and the two
                // vector-export libraries. Other listed entries pass after the path checks alone.
                bool runtime = required.Contains(relative, StringComparer.OrdinalIgnoreCase) || relative.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)
                    || relative.Equals("HiraokaHyperTools.PdfSharp-WPF.dll", StringComparison.OrdinalIgnoreCase) || relative.Equals("HiraokaHyperTools.PdfSharp.Xps.dll", StringComparison.OrdinalIgnoreCase);
                if (!runtime) continue;
                using (var input = File.OpenRead(path))
                using (var sha = SHA256.Create())
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), file.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The bundled PDF runtime failed its integrity check: " + relative);
            }
            // Every required file must appear in the manifest, so leaving one out cannot skip its
            // hash check.
            foreach (string relative in required)
                if (!listed.Contains(Path.GetFullPath(Path.Combine(component, relative.Replace('/', Path.DirectorySeparatorChar)))))
                    throw new InvalidDataException("A required PDF runtime file is not listed: " + relative);
            // The component path is already full here, so GetFiles returns full paths comparable
            // with the listed set. Any font on disk that the manifest does not name causes a
            // failure.
            foreach (string file in Directory.GetFiles(component, "*.ttf"))
                if (!listed.Contains(file)) throw new InvalidDataException("An unlisted PDF runtime font was found.");
        }

        internal static string InstalledComponentDirectory {
            get {
                // Prefers a shared component two levels above the add-in folder when its manifest
                // exists, and otherwise falls back to a PdfPro folder beside the add-in. Example:
                // an add-in in X\Addins\A gives shared X\PdfPro and nested X\Addins\A\PdfPro.
                string addIn = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string nested = Path.Combine(addIn, "PdfPro");
                string zalnetraRoot = Path.GetFullPath(Path.Combine(addIn, "..", ".."));
                string shared = Path.Combine(zalnetraRoot, "PdfPro");
                if (File.Exists(Path.Combine(shared, "component-manifest.json"))) return shared;
                return nested;
            }
        }

        internal static bool IsInstalled {
            // Checks only that the two files exist. No manifest or hash validation happens here.
            get { return File.Exists(Path.Combine(InstalledComponentDirectory, "BRIVOTO.PdfPro.exe"))
                    && File.Exists(Path.Combine(InstalledComponentDirectory, "component-manifest.json")); }
        }

        internal static void RequireVectorComponent(string component) {
            var manifest = ValidateComponent(component);
            var vector = new[] { "HiraokaHyperTools.PdfSharp-WPF.dll", "HiraokaHyperTools.PdfSharp.Xps.dll" };
            // The manifest must declare vector export version 1 and list both vector libraries by
            // exact relative path, ignoring case. ValidateComponent has already hashed them as
            // runtime files.
            if (manifest.VectorExportVersion != 1 || vector.Any(name => !manifest.Files.Any(file => string.Equals(file.Path, name, StringComparison.OrdinalIgnoreCase))))
                throw new InvalidDataException("Update ZENTANOR to install its vector PDF component. This older component only supports image-based PDF export.");
        }

        internal static void OpenFromComponent(string component, IEnumerable<string> files, string purpose, bool lightTheme) {
            // File paths that differ only in case collapse to one entry before validation.
            var request = new PdfProLaunchRequest {
                Purpose = purpose,
                Files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                HostTheme = lightTheme ? "light" : "dark"
            };
            PdfProLaunchContract.Validate(request);
            string jobs = Path.Combine(Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "launch");
            Directory.CreateDirectory(jobs);
            // A random GUID name in the fixed launch folder matches the shape that Consume later
            // demands.
            string path = Path.Combine(jobs, Guid.NewGuid().ToString("N") + ".json");
            try {
                // Prepare validates the component before the request file is written, so a broken
                // component leaves no file. Any later failure deletes the request file before
                // rethrowing.
                var start = Prepare(component, path);
                PdfProLaunchContract.Write(path, request);
                // The process handle is disposed at once, so the caller does not wait for the
                // viewer.
                using (var process = Process.Start(start))
                    if (process == null) throw new IOException("BRIVOTO PDF Pro did not start.");
            } catch {
                if (File.Exists(path)) File.Delete(path);
                throw;
            }
        }

        internal static PdfProLaunchRequest Consume(string requestPath) {
            string jobs = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "launch")) + Path.DirectorySeparatorChar;
            string request = Path.GetFullPath(requestPath);
            Guid id;
            // The request must sit directly in the launch folder, not a subfolder, and have a
            // 32-digit GUID name with a .json extension. The extension test is case-sensitive.
            if (!request.StartsWith(jobs, StringComparison.OrdinalIgnoreCase)
                || Path.GetDirectoryName(request) + Path.DirectorySeparatorChar != jobs
                || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(request), "N", out id)
                || Path.GetExtension(request) != ".json")
                throw new InvalidDataException("The launch request is outside the owned handoff directory.");
            var model = PdfProLaunchContract.Read<PdfProLaunchRequest>(request, 64 * 1024);
            PdfProLaunchContract.Validate(model);
            // Deleting the file after a successful read makes each request usable once.
            File.Delete(request);
            return model;
        }
    }

    internal static class PdfRasterProcessContract {
        internal static string JobsRoot {
            get { return Path.Combine(Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "raster"); }
        }

        /// <summary>
        /// Accepts only JobsRoot, then a 32-digit GUID folder, then request.json, and returns that
        /// job folder. The file-name test is case-sensitive.
        /// </summary>
        internal static string ValidateRequestLocation(string requestPath) {
            string request = Path.GetFullPath(requestPath);
            string folder = Path.GetDirectoryName(request);
            Guid id;
            string parent = Path.GetDirectoryName(folder);
            if (!string.Equals(parent, Path.GetFullPath(JobsRoot), StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(folder), "N", out id)
                || Path.GetFileName(request) != "request.json")
                throw new InvalidDataException("Raster conversion accepts only an owned private job envelope.");
            return folder;
        }

        internal static void Run(string component, PdfRasterRequest request, string folder) {
            // The request checks itself against the folder first, and its location is checked
            // again before anything is written.
            request.Validate(folder);
            string requestPath = Path.Combine(folder, "request.json");
            ValidateRequestLocation(requestPath);
            var start = BrivotoPdfProLauncher.Prepare(component, requestPath);
            // CreateNew fails if request.json already exists, so a job folder cannot be reused or
            // pre-filled.
            using (var file = new FileStream(requestPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(PdfRasterRequest)).WriteObject(file, request);
            // Replaces the launch-mode argument that Prepare set, switching the worker into raster
            // mode with the same quoted path.
            start.Arguments = "--internal-raster-v1 " + PdfProLaunchContract.QuoteArgument(requestPath);
            using (var process = Process.Start(start)) {
                if (process == null) throw new IOException("The raster PDF worker did not start.");
                // On timeout the worker is killed and given five more seconds to exit. Kill errors
                // are swallowed so the caller sees the timeout.
                if (!process.WaitForExit(300000)) {
                    try { process.Kill(); process.WaitForExit(5000); } catch { }
                    throw new TimeoutException("The private raster converter exceeded its processing limit. Export outputs were not committed.");
                }
                // A zero exit code without the output file still counts as failure. When the
                // worker's error.txt exists, its text becomes the exception message.
                if (process.ExitCode != 0 || !File.Exists(request.OutputPath)) {
                    string errorPath = Path.Combine(folder, "error.txt");
                    throw new IOException(File.Exists(errorPath) ? File.ReadAllText(errorPath) : "The private raster PDF converter failed without producing a complete PDF.");
                }
            }
        }
    }
}
