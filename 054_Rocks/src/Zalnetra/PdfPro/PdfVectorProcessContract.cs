/*
 * Hands one vector conversion job to a separate worker process and reports whether that worker
 * produced the output file. Run validates the request against its job folder and checks that
 * request.json sits exactly one GUID folder below JobsRoot. It then writes the request there as
 * JSON, starts the worker with that path and blocks until it exits. Failures come back as
 * exceptions, and the worker's error.txt text is preferred over a generic message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;

namespace Zalnetra.PdfPro
{
    // Vector jobs live below %TEMP%\NORTHWIND\BRIVOTO PDF Pro\vector, one GUID folder per job.
    // The worker is started for a single job envelope and is killed if it exceeds its time limit.
    internal static class PdfVectorProcessContract
    {
        internal static string JobsRoot
        {
            get { return Path.Combine(Path.GetTempPath(), "NORTHWIND", "BRIVOTO PDF Pro", "vector"); }
        }

        /// <summary>
        /// Accepts only JobsRoot\&lt;32 hex digits, no dashes&gt;\request.json, compared
        /// case-insensitively after full-path normalization, and rejects a job folder that is a
        /// reparse point. Any other shape throws InvalidDataException; on success the job folder is
        /// returned.
        /// </summary>
        internal static string ValidateRequestLocation(string requestPath)
        {
            string full = Path.GetFullPath(requestPath);
            string folder = Path.GetDirectoryName(full);
            Guid id;
            if (!string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(JobsRoot), StringComparison.OrdinalIgnoreCase)
                || !Guid.TryParseExact(Path.GetFileName(folder), "N", out id)
                || Path.GetFileName(full) != "request.json" || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Vector conversion accepts only a private job envelope.");
            return folder;
        }

        internal static void Run(string component, PdfVectorRequest request, string folder)
        {
            request.Validate(folder);
            string path = Path.Combine(folder, "request.json");
            ValidateRequestLocation(path);
            ProcessStartInfo start = BrivotoPdfProLauncher.Prepare(component, path);
            BrivotoPdfProLauncher.RequireVectorComponent(component);
            // CreateNew makes this write throw if request.json already exists, so an existing
            // envelope is not overwritten.
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(PdfVectorRequest)).WriteObject(stream, request);
            start.Arguments = "--internal-vector-v1 " + PdfProLaunchContract.QuoteArgument(path);
            using (Process process = Process.Start(start))
            {
                if (process == null) throw new IOException("The vector PDF worker did not start.");
                // 300000 ms is five minutes. On timeout the worker is killed and given up to five
                // seconds to exit, and any failure of that cleanup is swallowed so the
                // TimeoutException still surfaces.
                if (!process.WaitForExit(300000))
                {
                    try { process.Kill(); process.WaitForExit(5000); } catch { }
                    throw new TimeoutException("Vector conversion exceeded its processing limit. No final PDF was committed.");
                }
                // A zero exit code is not enough: the output file named by the request must also
                // exist.
                if (process.ExitCode != 0 || !File.Exists(request.OutputPath))
                {
                    string error = Path.Combine(folder, "error.txt");
                    throw new IOException(File.Exists(error) ? File.ReadAllText(error) : "Vector PDF conversion did not produce a complete document.");
                }
            }
        }
    }
}
