/*
 * Writes a new PDF from an edit session's pages using PDFium, and reads page user units through
 * qpdf. SavePages validates everything first, then stages the output next to the destination.
 * Under PdfiumNative.Gate it imports each selected page, applies extra quarter turns and adds
 * annotations through AddMark, then serializes the document through WriteFile. It reopens the
 * staged file and checks page count, size and rotation before renaming it into place.
 * PdfRasterWriter builds one intermediate PDF per raster page, joins them into a session and saves
 * them through SaveCopy. QpdfGeometry reads each page's /UserUnit from an in-memory PDF and checks
 * for a qpdf error after every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalnetra.PdfPro
{
    /// <summary>
    /// Writes session pages to a new file and never overwrites an existing file or any source
    /// document of the session.
    /// </summary>
    public sealed class PdfiumWriter : IPdfWriter
    {
        /// <summary>
        /// Selects every page in session order, so an empty session reaches the "Choose at least
        /// one page" error in SavePages.
        /// </summary>
        public void SaveCopy(PdfEditSession session, string destination)
        {
            if (session == null) throw new ArgumentNullException("session");
            SavePages(session, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, session.Pages.Count)), destination);
        }

        /// <summary>
        /// Does all argument, path and source checks before touching the disk, so any rejection
        /// leaves no file behind. selectedPages gives the output order, and the same index may
        /// appear more than once to duplicate a page.
        /// </summary>
        public void SavePages(PdfEditSession session, IList<int> selectedPages, string destination)
        {
            if (session == null) throw new ArgumentNullException("session");
            if (selectedPages == null || selectedPages.Count == 0)
                throw new ArgumentException("Choose at least one page.");
            // Normalizes the path so the extension check, the source comparison and the directory
            // lookup all see the same absolute path.
            string target = Path.GetFullPath(destination);
            if (!string.Equals(Path.GetExtension(target), ".pdf", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The destination must have a .pdf extension.");
            // Every source in the session is checked, not only those behind the selected pages.
            // The match against SourcePath ignores case.
            foreach (IPdfDocument source in session.Sources)
            {
                if (string.Equals(target, source.SourcePath, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Save As preserves the original. Choose a different file name.");
                if (!source.CanEdit) throw new InvalidOperationException(source.EditRestriction);
            }
            // A directory with the target name counts as taken too.
            if (File.Exists(target) || Directory.Exists(target))
                throw new IOException("The destination already exists. Choose a new file name.");
            foreach (int page in selectedPages)
                if (page < 0 || page >= session.Pages.Count) throw new ArgumentOutOfRangeException("selectedPages");

            string directory = Path.GetDirectoryName(target);
            if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
            // Staging in the destination directory keeps the final File.Move a rename within one
            // folder. The GUID makes the name unique for each call.
            string staged = Path.Combine(directory, ".brivoto-pdf-" + Guid.NewGuid().ToString("N") + ".tmp");
            // Set only after the move succeeds, so any earlier exception makes the finally delete
            // the staged file.
            bool complete = false;
            try
            {
                // Every native call, including the verifying reopen, runs under this one lock.
                lock (PdfiumNative.Gate)
                {
                    IntPtr output = PdfiumNative.Bind<PdfiumNative.Ptr0>("FPDF_CreateNewDocument").Invoke();
                    if (output == IntPtr.Zero) throw new InvalidOperationException("Cannot create the PDF copy.");
                    try
                    {
                        // Counts output pages. Each import inserts at this position, and the page
                        // just inserted is loaded from the same index.
                        int target_index = 0;
                        foreach (int source_index in selectedPages)
                        {
                            PdfEditPage page = session.Pages[source_index];
                            PdfiumDocument source = page.Source as PdfiumDocument;
                            if (source == null)
                                throw new NotSupportedException("This writer requires a compatible PDFium source snapshot.");
                            // Imports one page at a time so that each page can be rotated and
                            // annotated before the next one arrives.
                            int[] one = { page.SourcePage };
                            Require(PdfiumNative.Bind<PdfiumNative.Import>("FPDF_ImportPagesByIndex").Invoke(output, source.Handle, one, 1u, target_index),
                                "Page import failed.");
                            IntPtr copied = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDF_LoadPage").Invoke(output, target_index++);
                            if (copied == IntPtr.Zero) throw new InvalidDataException("The copied page cannot be opened.");
                            try
                            {
                                // PDFium reports rotation in quarter turns. For example, a page at
                                // 3 with one extra turn becomes (3 + 1) % 4 = 0.
                                int original_rotation = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GetRotation").Invoke(copied);
                                PdfiumNative.Bind<PdfiumNative.SetInt>("FPDFPage_SetRotation").Invoke(
                                    copied, (original_rotation + page.AdditionalQuarterTurns) % 4);
                                foreach (PdfMark mark in page.Marks) AddMark(output, copied, mark);
                            }
                            finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage").Invoke(copied); }
                        }
                        // Still inside the try, so the output document is closed whether the save
                        // succeeds or fails.
                        WriteFile(output, staged);
                    }
                    finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_CloseDocument").Invoke(output); }

                    // Reopens the staged file to confirm that the written bytes load with the
                    // expected page count and geometry.
                    using (PdfiumDocument written = new PdfiumDocument(staged, null))
                    {
                        if (written.PageCount != selectedPages.Count)
                            throw new InvalidDataException("Saved PDF page count verification failed.");
                        for (int copied = 0; copied < selectedPages.Count; copied++)
                        {
                            PdfEditPage source = session.Pages[selectedPages[copied]];
                            PdfPageInfo old = source.Source.GetPageInfo(source.SourcePage);
                            PdfPageInfo copiedInfo = written.GetPageInfo(copied);
                            // Odd turn counts swap width and height. For example, a 612 x 792 page
                            // at rotation 0 with one extra turn must read back as 792 x 612 at
                            // rotation 90. The tolerance is 0.05 points.
                            double expectedWidth = source.AdditionalQuarterTurns % 2 == 0 ? old.WidthPoints : old.HeightPoints;
                            double expectedHeight = source.AdditionalQuarterTurns % 2 == 0 ? old.HeightPoints : old.WidthPoints;
                            if (Math.Abs(expectedWidth - copiedInfo.WidthPoints) > 0.05 ||
                                Math.Abs(expectedHeight - copiedInfo.HeightPoints) > 0.05 ||
                                copiedInfo.RotationDegrees != (old.RotationDegrees + source.AdditionalQuarterTurns * 90) % 360)
                                throw new InvalidDataException("Saved PDF geometry verification failed.");
                        }
                    }
                }
                // If a file has appeared at target since the existence check, File.Move throws and
                // the finally removes the staged copy.
                File.Move(staged, target);
                complete = true;
            }
            finally { if (!complete && File.Exists(staged)) File.Delete(staged); }
        }

        /// <summary>
        /// Streams the document to a new file through a managed callback. FileMode.CreateNew makes
        /// it fail when path already exists.
        /// </summary>
        internal static void WriteFile(IntPtr document, string path)
        {
            Exception callbackError = null;
            using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // The callback copies each native block through this reusable 64 KiB buffer. For
                // example, a block of 150,000 bytes is written as 65,536 + 65,536 + 18,928.
                byte[] buffer = new byte[64 * 1024];
                PdfiumNative.WriteBlock block = delegate(IntPtr self, IntPtr data, uint size)
                {
                    // Exceptions cannot cross back into native code, so the first error is stored
                    // and 0 tells PDFium that the write failed.
                    try
                    {
                        for (long copied = 0; copied < size; )
                        {
                            int count = (int)Math.Min(buffer.Length, size - copied);
                            Marshal.Copy(new IntPtr(data.ToInt64() + copied), buffer, 0, count);
                            output.Write(buffer, 0, count);
                            copied += buffer.Length;
                        }
                        return 1;
                    }
                    catch (Exception error) { callbackError = error; return 0; }
                };
                // Version must be 1 for PDFium's file-write structure. Only the function pointer
                // to the callback is supplied.
                PdfiumNative.FileWriter writer = new PdfiumNative.FileWriter {
                    Version = 1, Write = Marshal.GetFunctionPointerForDelegate(block) };
                int saved = PdfiumNative.Bind<PdfiumNative.Save>("FPDF_SaveAsCopy").Invoke(document, ref writer, 2u);
                // Keeps the delegate reachable until the native save returns, so its function
                // pointer is not collected while PDFium can still call it.
                GC.KeepAlive(block);
                // Checked before the save result so that the underlying I/O error is kept as the
                // inner exception.
                if (callbackError != null) throw new IOException("PDF write failed; the original is unchanged.", callbackError);
                Require(saved, "PDF save failed; the original is unchanged.");
                // Flush(true) also asks the OS to write its buffers to disk before the file is
                // verified and renamed.
                output.Flush(true);
            }
        }

        /// <summary>
        /// Maps a point given as a fraction of the page (0 to 1 on each axis) to PDF page
        /// coordinates. NaN or infinity is rejected, and values outside the range are clamped to
        /// the nearest edge.
        /// </summary>
        private static PdfiumNative.Point ToPage(IntPtr page, PointF point)
        {
            if (float.IsNaN(point.X) || float.IsNaN(point.Y) || float.IsInfinity(point.X) || float.IsInfinity(point.Y))
                throw new ArgumentException("Invalid annotation coordinates.");
            // A virtual device of 100,000 x 100,000 units keeps the rounding fine. For example,
            // (0.5, 0.25) becomes device (50000, 25000) before PDFium converts it.
            const int Scale = 100000;
            double x, y;
            Require(PdfiumNative.Bind<PdfiumNative.DeviceToPage>("FPDF_DeviceToPage").Invoke(
                page, 0, 0, Scale, Scale, 0,
                (int)Math.Round(Math.Max(0F, Math.Min(1F, point.X)) * Scale),
                (int)Math.Round(Math.Max(0F, Math.Min(1F, point.Y)) * Scale),
                out x, out y), "Annotation placement failed.");
            return new PdfiumNative.Point { X = (float)x, Y = (float)y };
        }

        private static void AddMark(IntPtr document, IntPtr page, PdfMark mark)
        {
            // Note, Highlight and Ink each get their own subtype. Every other kind gets the fourth
            // value, and only Stamp then receives a caption.
            int subtype = mark.Kind == PdfMarkKind.Note ? 1 :
                mark.Kind == PdfMarkKind.Highlight ? 9 :
                mark.Kind == PdfMarkKind.Ink ? 15 : 13;
            IntPtr annotation = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDFPage_CreateAnnot").Invoke(page, subtype);
            if (annotation == IntPtr.Zero) throw new InvalidOperationException("The annotation cannot be created.");
            try
            {
                RectangleF b = mark.Bounds;
                PdfiumNative.Point p1 = ToPage(page, new PointF(b.Left, b.Top));
                PdfiumNative.Point p2 = ToPage(page, new PointF(b.Right, b.Top));
                PdfiumNative.Point p3 = ToPage(page, new PointF(b.Left, b.Bottom));
                PdfiumNative.Point p4 = ToPage(page, new PointF(b.Right, b.Bottom));
                // Takes the minimum and maximum over all four mapped corners, so the rectangle
                // stays well formed whichever way the device and page axes point.
                PdfiumNative.Rect bounds = new PdfiumNative.Rect {
                    Left = Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X)),
                    Right = Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X)),
                    Top = Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y)),
                    Bottom = Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y))};
                Require(PdfiumNative.Bind<PdfiumNative.SetRect>("FPDFAnnot_SetRect").Invoke(annotation, ref bounds),
                    "Annotation rectangle failed.");
                // A null text is written as an empty Contents string. T receives a fixed label.
                Require(PdfiumNative.Bind<PdfiumNative.SetString>("FPDFAnnot_SetStringValue").Invoke(
                    annotation, "Contents", mark.Text ?? string.Empty), "Comment text failed.");
                Require(PdfiumNative.Bind<PdfiumNative.SetString>("FPDFAnnot_SetStringValue").Invoke(
                    annotation, "T", "BRIVOTO PDF Pro"), "Annotation author failed.");
                // Bit value 4 is the Print flag of a PDF annotation, so the mark appears when the
                // page is printed.
                Require(PdfiumNative.Bind<PdfiumNative.IntInt>("FPDFAnnot_SetFlags").Invoke(annotation, 1 << 2), "Annotation print flag failed.");
                // Arguments are colour type 0, then R, G, B, A. Highlights get a translucent (220,
                // 180, 30, 100), and every other kind gets an opaque (220, 40, 30, 255).
                Require(PdfiumNative.Bind<PdfiumNative.SetColor>("FPDFAnnot_SetColor").Invoke(
                    annotation, 0,
                    220u, mark.Kind == PdfMarkKind.Highlight ? 180U : 40U,
                    30u, mark.Kind == PdfMarkKind.Highlight ? 100U : 255U), "Annotation color failed.");
                if (mark.Kind == PdfMarkKind.Highlight)
                {
                    // Uses the same four mapped corners as the rectangle to mark the highlighted
                    // area.
                    PdfiumNative.Quad quad = new PdfiumNative.Quad {
                        X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y,
                        X3 = p3.X, Y3 = p3.Y, X4 = p4.X, Y4 = p4.Y };
                    Require(PdfiumNative.Bind<PdfiumNative.AddQuad>("FPDFAnnot_AppendAttachmentPoints").Invoke(annotation, ref quad),
                        "Highlight bounds failed.");
                }
                else if (mark.Kind == PdfMarkKind.Ink)
                {
                    // Every point is mapped with ToPage. AddInkStroke returns a negative value on
                    // failure rather than 0, which is why Require is not used for it.
                    if (mark.Points.Count < 2) throw new ArgumentException("A freehand stroke requires two points.");
                    PdfiumNative.Point[] points = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(mark.Points, point => PdfiumWriter.ToPage(page, point)));
                    if (PdfiumNative.Bind<PdfiumNative.Ink>("FPDFAnnot_AddInkStroke").Invoke(annotation, points,
                        new UIntPtr((uint)points.Length)) < 0)
                        throw new InvalidOperationException("Freehand stroke failed.");
                    Require(PdfiumNative.Bind<PdfiumNative.Border>("FPDFAnnot_SetBorder").Invoke(annotation, 0f, 0f, 1.5f),
                        "Freehand width failed.");
                }
                else if (mark.Kind == PdfMarkKind.Stamp)
                {
                    // A blank caption defaults to APPROVED. Only characters 32 to 126 (printable
                    // ASCII) are accepted, to match the standard Helvetica-Bold font.
                    string text = string.IsNullOrWhiteSpace(mark.Text) ? "APPROVED" : mark.Text;
                    if (System.Linq.Enumerable.Any(text, value => value < 32 || value > 126))
                        throw new NotSupportedException("Stamp captions currently use single-line Latin text. Comments support Unicode.");
                    // Font size is the rectangle width per character times 1.4, clamped to 6 to 24
                    // points. For example, a width of 100 with APPROVED (8 characters) gives 17.5,
                    // and a width of 400 is capped at 24.
                    IntPtr text_object = PdfiumNative.Bind<PdfiumNative.NewText>("FPDFPageObj_NewTextObj").Invoke(
                        document, "Helvetica-Bold", Math.Max(6f, Math.Min(24f, (bounds.Right - bounds.Left) / Math.Max(1, text.Length) * 1.4f)));
                    if (text_object == IntPtr.Zero) throw new InvalidOperationException("Stamp font could not be created.");
                    // Once FPDFAnnot_AppendObject succeeds, the text object is left to the
                    // annotation and is not destroyed here. Any failure before that destroys it in
                    // the finally.
                    bool appended = false;
                    try
                    {
                        Require(PdfiumNative.Bind<PdfiumNative.TextValue>("FPDFText_SetText").Invoke(text_object, text),
                            "Stamp text failed.");
                        Require(PdfiumNative.Bind<PdfiumNative.ObjectColor>("FPDFPageObj_SetFillColor").Invoke(
                            text_object, 180u, 32u, 32u, 255u), "Stamp color failed.");
                        // A pure translation that places the text baseline 2 points right of and 4
                        // points above the rectangle's lower-left corner.
                        PdfiumNative.Bind<PdfiumNative.Transform>("FPDFPageObj_Transform").Invoke(
                            text_object, 1, 0, 0, 1, bounds.Left + 2, bounds.Bottom + 4);
                        Require(PdfiumNative.Bind<PdfiumNative.AppendObject>("FPDFAnnot_AppendObject").Invoke(
                            annotation, text_object), "Stamp appearance failed.");
                        appended = true;
                    }
                    finally { if (!appended) PdfiumNative.Bind<PdfiumNative.Close>("FPDFPageObj_Destroy").Invoke(text_object); }
                }
            }
            finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDFPage_CloseAnnot").Invoke(annotation); }
        }

        /// <summary>
        /// PDFium functions that report success as a boolean return 0 on failure, and Require turns
        /// that into an exception carrying message.
        /// </summary>
        private static void Require(int result, string message)
        {
            if (result == 0) throw new InvalidOperationException(message);
        }
    }

    internal static partial class PdfRasterWriter
    {
        /// <summary>
        /// Turns raster pages into one PDF. Each page becomes its own intermediate PDF inside
        /// jobFolder, all of them are joined in one session, and SaveCopy writes the result to the
        /// output path.
        /// </summary>
        internal static void Create(PdfRasterRequest request, string jobFolder, IPdfReader reader)
        {
            request.Validate(jobFolder);
            List<string> intermediates = new List<string>();
            PdfEditSession session = null;
            try
            {
                for (int index = 0; index < request.Pages.Count; index++)
                {
                    // The path is recorded before CreatePage runs, so a partly written
                    // intermediate is still deleted if a later step fails.
                    string intermediate = Path.Combine(jobFolder, "converted-" + Guid.NewGuid().ToString("N") + ".pdf");
                    intermediates.Add(intermediate);
                    CreatePage(request.Pages[index], intermediate, request.Grayscale);
                    IPdfDocument document = reader.Open(intermediate, null);
                    // The first document opens the session, and each later one is appended, which
                    // keeps the request's page order.
                    if (session == null) session = new PdfEditSession(document);
                    else session.Append(document);
                }
                new PdfiumWriter().SaveCopy(session, request.OutputPath);
            }
            finally
            {
                // The session is disposed before the intermediates it was built from are deleted.
                // If Validate lets an empty page list through, session stays null and SaveCopy
                // throws ArgumentNullException.
                if (session != null) session.Dispose();
                foreach (string intermediate in intermediates)
                    if (File.Exists(intermediate)) File.Delete(intermediate);
            }
        }
    }

    internal static class QpdfGeometry
    {
        /// <summary>
        /// Each entry is a runtime file name and a hex digest, separated by a vertical bar.
        /// </summary>
        private static readonly string[] RuntimeHashes =
        {
            "qpdf30.dll|36fe5b2023f244e5785d96b8372dba26b75ea51b63adf4d4f1e66ad0aa1c8a61",
            "concrt140.dll|54716f0738af891f283d213b5c8d11b25896bb8ee3097d301eae718560cf974e",
            "msvcp140_1.dll|206c931bf90fdad8816de3b5e2ef80b2bcaa9406c89ecc05fe6fddffe251e982",
            "msvcp140_2.dll|d50d7883f20d1dc6191768d3746f52dd9cac89c346ffaed5be1f110c2f34a838",
            "msvcp140_atomic_wait.dll|3d0cbfaa1bf3eecf5a3f4491d2960ee803cb994f30292c6adc4a07c498f60e2b",
            "msvcp140_codecvt_ids.dll|8a65c7596ef2e6938731f5a1058e7e40145b6d97967cc649231a076b9a608d78",
            "msvcp140.dll|7c26614e1d733892c2deac7e245ce115504b1d80592dd0a01b08e3e5a55f89ca",
            "vcruntime140_1.dll|a7146c08f89fe5b04541ab507cdb59ff7b44534d4ba3c668a426c6450a03434e",
            "vcruntime140.dll|d1f4225df2cd877dbf130d5668a021dce3f94118455ff5ec952061c30afc9ce7"
        };
        /// <summary>
        /// Handle of the loaded qpdf module. ReadUserUnits refuses to run while it is zero, and
        /// Bind resolves every export from it.
        /// </summary>
        private static IntPtr module;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Void1(IntPtr document);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Read(IntPtr document,
            [MarshalAs(UnmanagedType.LPStr)] string description, IntPtr data, ulong length, byte[] password);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SetInt(IntPtr document, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Int1(IntPtr document);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Page(IntPtr document, UIntPtr index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint Key(IntPtr document, uint obj, [MarshalAs(UnmanagedType.LPStr)] string key);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Kind(IntPtr document, uint obj);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate double Number(IntPtr document, uint obj);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void Cleanup(ref IntPtr document);

        /// <summary>
        /// Reads the PDF held in memory at snapshot and returns each page's /UserUnit, in page
        /// order. It fails unless the page count equals expectedPages, so the result lines up with
        /// pages already counted elsewhere.
        /// </summary>
        internal static double[] ReadUserUnits(IntPtr snapshot, int length, byte[] password, int expectedPages)
        {
            if (module == IntPtr.Zero) throw new InvalidOperationException("The structural PDF runtime is unavailable.");
            IntPtr document = Bind<Init>("qpdf_init").Invoke();
            if (document == IntPtr.Zero) throw new OutOfMemoryException("PDF inspection allocation failed.");
            // qpdf_cleanup runs in the finally, so the qpdf handle is released on every error path
            // as well.
            try
            {
                // Silencing errors and turning recovery off makes a damaged file fail at Check
                // instead of being quietly repaired or printing warnings.
                Bind<Void1>("qpdf_silence_errors").Invoke(document);
                Bind<SetInt>("qpdf_set_suppress_warnings").Invoke(document, 1);
                Bind<SetInt>("qpdf_set_attempt_recovery").Invoke(document, 0);
                Bind<Read>("qpdf_read_memory").Invoke(document, "BRIVOTO PDF snapshot", snapshot, (ulong)length, password);
                Check(document);
                int pages = Bind<Int1>("qpdf_get_num_pages").Invoke(document);
                Check(document);
                if (pages != expectedPages) throw new InvalidDataException("PDF page structure is inconsistent.");
                double[] result = new double[pages];
                for (int index = 0; index < pages; index++)
                {
                    uint page = Bind<Page>("qpdf_get_page_n").Invoke(document, new UIntPtr((uint)index));
                    Check(document);
                    uint unit = Bind<Key>("qpdf_oh_get_key").Invoke(document, page, "/UserUnit");
                    Check(document);
                    int missing = Bind<Kind>("qpdf_oh_is_null").Invoke(document, unit);
                    Check(document);
                    // A missing key reads as a null object and gets the PDF default of 1.
                    if (missing != 0) { result[index] = 1; continue; }
                    int numeric = Bind<Kind>("qpdf_oh_is_number").Invoke(document, unit);
                    Check(document);
                    if (numeric == 0) throw new InvalidDataException("The page unit is not numeric.");
                    result[index] = Bind<Number>("qpdf_oh_get_numeric_value").Invoke(document, unit);
                    Check(document);
                    // Accepts finite values above 0 and up to 75,000. Anything else stops the read
                    // instead of being clamped.
                    if (double.IsNaN(result[index]) || double.IsInfinity(result[index]) ||
                        result[index] <= 0 || result[index] > 75000)
                        throw new InvalidDataException("The PDF page has an invalid physical unit.");
                }
                return result;
            }
            finally { Bind<Cleanup>("qpdf_cleanup").Invoke(ref document); }
        }

        /// <summary>
        /// Called after each qpdf call, so the first failing step raises the error.
        /// </summary>
        private static void Check(IntPtr document)
        {
            if (Bind<Int1>("qpdf_has_error").Invoke(document) != 0)
                throw new InvalidDataException("The PDF structure is damaged, unsupported, or password-protected. The source is unchanged.");
        }

        /// <summary>
        /// Resolves the export again on every call, with no caching, and a missing name throws
        /// EntryPointNotFoundException.
        /// </summary>
        private static T Bind<T>(string name) where T : class
        {
            IntPtr pointer = GetProcAddress(module, name);
            if (pointer == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
        }
    }
}
