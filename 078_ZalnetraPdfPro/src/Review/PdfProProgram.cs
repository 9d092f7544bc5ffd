/*
 * Holds a single-use, lock-guarded hand-off for one review result and the process entry point,
 * which chooses between internal worker modes and the interactive viewer. The delivery object
 * stores a published value, lets it be taken once, and passes a value that will not be taken to
 * its release callback. Main reads a mode flag and builds the PDF reader from the native folder
 * beside the executable. It then runs a self-test, writes a raster or vector PDF from a request
 * file, or opens the viewer form with the given or launched files.
 */
using System;
using System.Windows.Forms;
using Rocks.ArrayFamilyByPath;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Zalnetra.PdfPro.Review
{
    internal sealed class ReviewResultDelivery<T> : IDisposable
    {
        private readonly Action<T> release;
        private readonly object gate = new object();
        private T value;
        private bool ready, closed;

        internal ReviewResultDelivery(Action<T> releaseResult) { release = releaseResult; }

        /// <summary>
        /// If the delivery is already closed, the result goes to the release callback outside the
        /// lock instead of being stored.
        /// </summary>
        internal void Publish(T result)
        {
            bool unavailable;
            lock (gate) { unavailable = closed; if (!unavailable) { value = result; ready = true; } }
            if (unavailable && release != null) release(result);
        }

        /// <summary>
        /// Succeeds once: taking the value also closes the delivery, so later publishes go straight
        /// to release and Dispose returns at once.
        /// </summary>
        internal bool TryTake(out T result)
        {
            lock (gate) {
                result = default(T);
                if (closed || !ready) return false;
                result = value;
                value = default(T);
                ready = false;
                closed = true;
                return true;
            }
        }

        /// <summary>
        /// Closes the delivery and releases a published but untaken value, calling the callback
        /// outside the lock; a repeat Dispose returns immediately.
        /// </summary>
        public void Dispose()
        {
            T abandoned = default(T);
            bool release;
            lock (gate) {
                if (closed) return;
                closed = true;
                release = ready;
                abandoned = value;
                ready = false;
                value = default(T);
            }
            if (release && this.release != null) this.release(abandoned);
        }
    }
}

namespace Zalnetra.PdfPro
{
    static class PdfProProgram {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr context);

        [STAThread]
        static int Main(string[] args) {
            bool self=args.Length>0 && args[0]=="--internal-self-test-v1";
            bool raster=args.Length>0 && args[0]=="--internal-raster-v1";
            bool vector=args.Length>0 && args[0]=="--internal-vector-v1";
            string rasterFolder=null, vectorFolder=null;
            try {
                // Self-test needs a PDF path and expected text; raster and vector modes need only
                // the request file path. A wrong count throws into the catch below, which returns
                // 1.
                if ((self && args.Length!=3) || ((raster || vector) && args.Length!=2)) throw new ArgumentException("Invalid internal processing arguments.");
                string[] files=args;
                // With --launch-v1, the second argument names a launch request whose files replace
                // the argument list and whose host theme is exported as an environment variable;
                // otherwise every argument is treated as a file to open.
                if (args.Length==2 && args[0]=="--launch-v1") {
                    PdfProLaunchRequest launch=BrivotoPdfProLauncher.Consume(args[1]);
                    files=launch.Files.ToArray();
                    Environment.SetEnvironmentVariable("ZENTANOR_UI_THEME",launch.HostTheme);
                }
                // If user32 lacks this export, the process DPI setting is left as it is.
                try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string app=AppDomain.CurrentDomain.BaseDirectory;
                IPdfReader reader=new PdfiumReader(Path.Combine(app, "native", "pdfium.dll"), Path.Combine(app, "native", "qpdf"));
                if (self) {
                    using(var document=reader.Open(args[1], null)) {
                        // Exit code 2 means no pages or the expected text is absent from page 0; 3
                        // means page 0 rendered to an empty image; 0 means both checks passed.
                        if (document.PageCount==0 || !document.GetText(0).Contains(args[2])) return 2;
                        using(var image=document.Render(0,600,0)) if (image.Width<1||image.Height<1) return 3;
                    }
                    return 0;
                }
                // The folder is validated before the request is read, so a later failure can write
                // error.txt beside it.
                if (raster) { rasterFolder=PdfRasterProcessContract.ValidateRequestLocation(args[1]); PdfRasterWriter.Create(PdfProLaunchContract.Read<PdfRasterRequest>(args[1],1048576),rasterFolder,reader); return 0; }
                if (vector) { vectorFolder=PdfVectorProcessContract.ValidateRequestLocation(args[1]); PdfVectorWriter.Create(PdfProLaunchContract.Read<PdfVectorRequest>(args[1],1048576),vectorFolder,reader); return 0; }
                EventHandler shown = null;
                using (var form = new PdfProForm(reader)) {
                    // Files are opened only once the form is first shown.
                    form.Shown += shown = delegate { foreach (string file in files) form.OpenPdf(file, null); };
                    Application.Run(form);
                }
                return 0;
            } catch (Exception e) {
                // Vector failures record the full exception text, raster failures only the
                // message; if folder validation itself failed, nothing is written.
                if (vector) { if(vectorFolder!=null) File.WriteAllText(Path.Combine(vectorFolder,"error.txt"),e.ToString()); return 1; }
                if (raster) { if(rasterFolder!=null) File.WriteAllText(Path.Combine(rasterFolder,"error.txt"),e.Message); return 1; }
                if (self) return 1;
                ZalnetraUi.ShowMessage(null, "BRIVOTO PDF Pro", "Unable to start", e.Message, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
