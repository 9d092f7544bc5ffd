/*
 * Runs one vector conversion the same way the raster contract does, but under the temp vector root
 * and with --internal-vector-v1. It adds two more gates: the job folder must not be a reparse
 * point, and the component must pass RequireVectorComponent. request.json is written only after
 * the location and component checks pass, and the worker gets five minutes before it is killed.
 */
namespace Zalnetra.PdfPro {
    /// <summary>Runs the modern PDFsharp vector compositor in its compatible worker process.</summary>
    internal static class PdfVectorProcessContract {
        internal static string JobsRoot {
            get { return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "vector"); }
        }

        internal static string ValidateRequestLocation(string requestPath) {
            string requestFile = System.IO.Path.GetFullPath(requestPath);
            string folder = System.IO.Path.GetDirectoryName(requestFile);
            System.Guid jobId;
            if (!string.Equals(System.IO.Path.GetDirectoryName(folder), System.IO.Path.GetFullPath(JobsRoot),
                    System.StringComparison.OrdinalIgnoreCase) ||
                !System.Guid.TryParseExact(System.IO.Path.GetFileName(folder), "N", out jobId) ||
                System.IO.Path.GetFileName(requestFile) != "request.json" ||
                (System.IO.File.GetAttributes(folder) & System.IO.FileAttributes.ReparsePoint) != 0) {
                throw new System.IO.InvalidDataException("Vector conversion accepts only a private job envelope.");
            }
            return folder;
        }

        internal static void Run(string component, PdfVectorRequest request, string folder) {
            request.Validate(folder);
            string requestPath = System.IO.Path.Combine(folder, "request.json");
            ValidateRequestLocation(requestPath);
            var start = BrivotoPdfProLauncher.Prepare(component, requestPath);
            // Prepare already validated the component; this validates it again and adds the vector
            // version and DLL listing checks, all before request.json is created.
            BrivotoPdfProLauncher.RequireVectorComponent(component);
            // CreateNew refuses an existing request.json, so each job folder is written once.
            using (var stream = new System.IO.FileStream(requestPath, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write, System.IO.FileShare.None)) {
                new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(PdfVectorRequest))
                    .WriteObject(stream, request);
            }
            start.Arguments = "--internal-vector-v1 " + PdfProLaunchContract.QuoteArgument(requestPath);
            using (var process = System.Diagnostics.Process.Start(start)) {
                if (process == null) throw new System.IO.IOException("The vector PDF worker did not start.");
                if (!process.WaitForExit(300000)) {
                    // Errors from killing are ignored so the TimeoutException is what the caller
                    // sees.
                    try { process.Kill(); process.WaitForExit(5000); } catch { }
                    throw new System.TimeoutException("Vector conversion exceeded its processing limit. No final PDF was committed.");
                }
                // Success needs both a zero exit code and the output file; otherwise the text of
                // error.txt becomes the message when that file exists.
                if (process.ExitCode != 0 || !System.IO.File.Exists(request.OutputPath)) {
                    string error = System.IO.Path.Combine(folder, "error.txt");
                    throw new System.IO.IOException(System.IO.File.Exists(error)
                        ? System.IO.File.ReadAllText(error)
                        : "Vector PDF conversion did not produce a complete document.");
                }
            }
        }
    }
}
