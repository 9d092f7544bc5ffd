/*
 * Runs one raster conversion in a child BRIVOTO.PdfPro.exe process, using one job folder under the
 * temp raster root. The caller supplies the folder; Run validates the request against it, checks
 * the location, and lets Prepare validate the component. It then writes request.json and starts
 * the worker with --internal-raster-v1. The worker has five minutes; a non-zero exit code or a
 * missing output file becomes an IOException carrying error.txt when the worker wrote one.
 */
namespace Zalnetra.PdfPro {
    internal static class PdfRasterProcessContract {
        internal static string JobsRoot {
            get {
                return System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "raster");
            }
        }

        /// <summary>
        /// Accepts only &lt;JobsRoot&gt;\&lt;32-digit GUID&gt;\request.json; a path one folder
        /// deeper or with any other file name throws. Returns the job folder.
        /// </summary>
        internal static string ValidateRequestLocation(string requestPath) {
            string requestFile = System.IO.Path.GetFullPath(requestPath);
            string folder = System.IO.Path.GetDirectoryName(requestFile);
            System.Guid jobId;
            if (!string.Equals(System.IO.Path.GetDirectoryName(folder),
                System.IO.Path.GetFullPath(JobsRoot), System.StringComparison.OrdinalIgnoreCase) ||
                !System.Guid.TryParseExact(System.IO.Path.GetFileName(folder), "N", out jobId) ||
                System.IO.Path.GetFileName(requestFile) != "request.json") {
                throw new System.IO.InvalidDataException(
                    "Raster conversion accepts only an owned private job envelope.");
            }
            return folder;
        }

        internal static void Run(string component, PdfRasterRequest request, string folder) {
            request.Validate(folder);
            string requestPath = System.IO.Path.Combine(folder, "request.json");
            ValidateRequestLocation(requestPath);
            var start = BrivotoPdfProLauncher.Prepare(component, requestPath);
            // CreateNew fails if request.json already exists, so each job folder is written once,
            // and no other handle may share the file while it is written.
            using (var stream = new System.IO.FileStream(
                requestPath, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(
                    typeof(PdfRasterRequest)).WriteObject(stream, request);
            }
            // Replaces the --launch-v1 arguments set by Prepare; the executable and working
            // directory stay as Prepare set them.
            start.Arguments = "--internal-raster-v1 " +
                PdfProLaunchContract.QuoteArgument(requestPath);
            using (var process = System.Diagnostics.Process.Start(start)) {
                if (process == null) {
                    throw new System.IO.IOException(
                        "The raster PDF worker did not start.");
                }
                // 300000 ms is five minutes; errors from killing are swallowed so the
                // TimeoutException is what reaches the caller.
                if (!process.WaitForExit(300000)) {
                    try {
                        process.Kill();
                        process.WaitForExit(5000);
                    } catch {
                    }
                    throw new System.TimeoutException(
                        "The private raster converter exceeded its processing limit. Export outputs were not committed.");
                }
                // Success needs both a zero exit code and the output file at request.OutputPath.
                if (process.ExitCode != 0 || !System.IO.File.Exists(request.OutputPath)) {
                    string error = System.IO.Path.Combine(folder, "error.txt");
                    throw new System.IO.IOException(System.IO.File.Exists(error) ?
                        System.IO.File.ReadAllText(error) :
                        "The private raster PDF converter failed without producing a complete PDF.");
                }
            }
        }
    }
}
