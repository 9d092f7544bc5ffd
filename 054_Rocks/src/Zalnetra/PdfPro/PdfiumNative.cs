/*
 * Loads a hash-checked PDFium library and opens PDFs from memory so callers can read page
 * geometry, render pages and extract text and annotations. PdfiumNative holds the one module
 * handle and a shared lock object, and Bind resolves an export into a delegate by name on every
 * call, so Initialize must succeed first. PdfiumReader initializes both native runtimes and hands
 * out PdfiumDocument instances. Each document reads the whole file into a byte array that stays
 * pinned until Dispose. All document work runs under PdfiumNative.Gate, and each public method
 * loads and closes its own page within one call.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Zalnetra.PdfPro
{
    // Managed access to the PDFium runtime. The DLL is loaded by full path
    // only after its exact SHA-256 has been verified.
    internal static class PdfiumNative
    {
        /// <summary>
        /// Lowercase hex digest that the runtime file must equal as a string before it is loaded.
        /// </summary>
        internal const string DllSha256 = "04100c03e41cac1f979e36e5e26fb860bcb5a7461f53830d3c098716624a27a9";
        /// <summary>
        /// Shared lock for all PDFium access. C# lock is reentrant, so Render can call GetPageInfo
        /// while already holding it.
        /// </summary>
        internal static readonly object Gate = new object();
        /// <summary>
        /// Stays zero until Initialize loads the library. It also serves as the already-initialized
        /// flag and is the module that Bind searches.
        /// </summary>
        private static IntPtr module = IntPtr.Zero;

        /// <summary>
        /// These structs are passed to native code by ref or as arrays, so their sequential field
        /// order and types define the layout that native code sees.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct FileWriter { internal int Version; internal IntPtr Write; }
        [StructLayout(LayoutKind.Sequential)] internal struct Rect { internal float Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)] internal struct Quad { internal float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }
        [StructLayout(LayoutKind.Sequential)] internal struct Point { internal float X, Y; }

        /// <summary>
        /// Cdecl delegate shapes that Bind casts exports to; each shape has to match the native
        /// signature of every export bound to it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Void0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Close(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr LoadMemory(IntPtr data, UIntPtr size, byte[] password);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Int1(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int IntInt(IntPtr handle, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate float Float1(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Save(IntPtr document, ref FileWriter writer, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint UInt1(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint UInt0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr PtrInt(IntPtr handle, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr Ptr1(IntPtr handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr Ptr0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr NewPage(IntPtr document, int index, double width, double height);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr NewText(IntPtr doc, [MarshalAs(UnmanagedType.LPStr)] string font, float size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int AppendObject(IntPtr annot, IntPtr obj);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int AddQuad(IntPtr annot, ref Quad quad);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetRect(IntPtr annot, ref Rect rectangle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetColor(IntPtr annot, int type, uint r, uint g, uint b, uint a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetString(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Ink(IntPtr annot, Point[] points, UIntPtr count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Border(IntPtr annot, float horizontal, float vertical, float width);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void RenderBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotation, int flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int GetText(IntPtr text, int start, int count, [Out] ushort[] buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate IntPtr CreateBitmap(int width, int height, int alpha);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FillBitmap(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void SetInt(IntPtr handle, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void InsertObject(IntPtr page, IntPtr image);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int TextValue(IntPtr obj, [MarshalAs(UnmanagedType.LPWStr)] string text);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ObjectColor(IntPtr obj, uint r, uint g, uint b, uint a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Transform(IntPtr obj, double a, double b, double c, double d, double e, double f);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ImageMatrix(IntPtr image, double a, double b, double c, double d, double e, double f);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint GetString(IntPtr annot, [MarshalAs(UnmanagedType.LPStr)] string key, [Out] byte[] buffer, uint length);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DeviceToPage(IntPtr page, int x, int y, int width, int height, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetBitmap(IntPtr pages, int count, IntPtr image, IntPtr bitmap);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int WriteBlock(IntPtr self, IntPtr data, uint size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Import(IntPtr target, IntPtr source, int[] indices, uint count, int at);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Returns at once once module is set, without rechecking the path or the hash. Otherwise
        /// it requires a 64-bit process and a rooted path, hashes the file contents, loads the
        /// library only on an exact match and calls FPDF_InitLibrary once.
        /// </summary>
        internal static void Initialize(string dllPath)
        {
            lock (Gate)
            {
                if (module != IntPtr.Zero) return;
                if (IntPtr.Size != 8) throw new PlatformNotSupportedException("BRIVOTO PDF Pro requires Windows x64.");
                if (!Path.IsPathRooted(dllPath)) throw new ArgumentException("An absolute native runtime path is required.");
                using (FileStream stream = File.OpenRead(dllPath))
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter gives dash-separated uppercase pairs; removing the dashes and
                    // lowercasing produces the same form as DllSha256.
                    string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    if (actual != DllSha256) throw new InvalidDataException("BRIVOTO PDF Pro runtime integrity check failed.");
                }
                module = LoadLibraryEx(Path.GetFullPath(dllPath), IntPtr.Zero, 0x00000800u | 0x00000100u);
                // The Win32 error is available here because the LoadLibraryEx import sets
                // SetLastError.
                if (module == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot load the BRIVOTO PDF Pro runtime.");
                Bind<Void0>("FPDF_InitLibrary")();
            }
        }

        /// <summary>
        /// Looks up the export on every call instead of caching it, and throws
        /// EntryPointNotFoundException naming any export that is missing.
        /// </summary>
        internal static T Bind<T>(string name) where T : class
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }
    }

    public sealed class PdfiumReader : IPdfReader
    {
        /// <summary>
        /// PdfiumNative.Initialize returns early after its first success, so constructing further
        /// readers costs little on that side.
        /// </summary>
        public PdfiumReader(string runtimePath, string structuralRuntimeDirectory)
        {
            PdfiumNative.Initialize(runtimePath);
            QpdfGeometry.Initialize(structuralRuntimeDirectory);
        }
        public IPdfDocument Open(string path, string password) { return new PdfiumDocument(path, password); }
    }

    internal sealed class PdfiumDocument : IPdfDocument, IDisposable
    {
        /// <summary>
        /// Pins snapshot so its address stays fixed while PDFium reads the document from that
        /// memory; it is freed only in Dispose.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle pinned;
        private IntPtr handle;
        private readonly byte[] snapshot;
        /// <summary>
        /// Per-page scale factors from QpdfGeometry, indexed by page number and multiplied into
        /// PDFium's width and height in GetPageInfo.
        /// </summary>
        private double[] userUnits;
        public string SourcePath { get; private set; }
        public string SourceSha256 { get; private set; }
        public int PageCount { get; private set; }
        public bool CanEdit { get; private set; }
        public string EditRestriction { get; private set; }
        /// <summary>
        /// Throws after Dispose has cleared handle, so use after disposal fails in managed code
        /// instead of passing a zero handle to PDFium.
        /// </summary>
        internal IntPtr Handle { get { if (handle == IntPtr.Zero) throw new ObjectDisposedException("PDF document"); return handle; } }

        /// <summary>
        /// Reads the file once, hashes those bytes and opens the same bytes from memory, so
        /// SourceSha256 describes exactly what PDFium parsed even if the file changes later. Files
        /// that are empty or larger than 512 MiB (536870912 bytes) are refused before reading.
        /// </summary>
        internal PdfiumDocument(string path, string password)
        {
            SourcePath = Path.GetFullPath(path);
            FileInfo info = new FileInfo(SourcePath);
            if (!info.Exists || info.Length <= 0 || info.Length > 512L * 1024L * 1024L)
                throw new InvalidDataException("Open a non-empty PDF smaller than 512 MB.");
            snapshot = File.ReadAllBytes(SourcePath);
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                SourceSha256 = BitConverter.ToString(sha.ComputeHash(snapshot)).Replace("-", "").ToLowerInvariant();
            lock (PdfiumNative.Gate)
            {
                // Any exception in this block calls Dispose, which closes a document that was
                // already opened and frees the pin, and then rethrows.
                try
                {
                    pinned = System.Runtime.InteropServices.GCHandle.Alloc(snapshot, System.Runtime.InteropServices.GCHandleType.Pinned);
                    // A null password stays null. Otherwise the UTF-8 bytes end with a zero byte,
                    // and the array is cleared in the finally once both PDFium and QpdfGeometry
                    // have used it.
                    byte[] passwordBytes = password == null ? null : Encoding.UTF8.GetBytes(password + "\0");
                    try
                    {
                        handle = PdfiumNative.Bind<PdfiumNative.LoadMemory>("FPDF_LoadMemDocument64")(pinned.AddrOfPinnedObject(), new UIntPtr((uint)snapshot.Length), passwordBytes);
                        // Error code 4 from FPDF_GetLastError is raised as PdfPasswordException;
                        // any other open failure becomes InvalidDataException carrying the code.
                        if (handle == IntPtr.Zero && PdfiumNative.Bind<PdfiumNative.UInt0>("FPDF_GetLastError")() == 4) throw new PdfPasswordException();
                        if (handle == IntPtr.Zero) throw new InvalidDataException("The PDF is damaged, unsupported, or needs a password. Native error: " + PdfiumNative.Bind<PdfiumNative.UInt0>("FPDF_GetLastError")());
                        PageCount = PdfiumNative.Bind<PdfiumNative.Int1>("FPDF_GetPageCount")(Handle);
                        if (PageCount < 1 || PageCount > 10000) throw new InvalidDataException("Unsupported PDF page count.");
                        // Reads from the same pinned buffer with the same password bytes, so it
                        // has to run before the finally clears them.
                        userUnits = QpdfGeometry.ReadUserUnits(pinned.AddrOfPinnedObject(), snapshot.Length, passwordBytes, PageCount);
                    }
                    finally { if (passwordBytes != null) Array.Clear(passwordBytes, 0, passwordBytes.Length); }
                    int formType = PdfiumNative.Bind<PdfiumNative.Int1>("FPDF_GetFormType")(Handle);
                    int signatures = PdfiumNative.Bind<PdfiumNative.Int1>("FPDF_GetSignatureCount")(Handle);
                    uint permissions = PdfiumNative.Bind<PdfiumNative.UInt1>("FPDF_GetDocPermissions")(Handle);
                    // Editing requires form type 0, zero signatures and bit 0x8 set in the
                    // permission flags. EditRestriction is empty when editing is allowed and holds
                    // the message otherwise.
                    CanEdit = formType == 0 && signatures == 0 && ((permissions & 0x8u) != 0);
                    EditRestriction = CanEdit ? string.Empty
                        : "This document is read-only in BRIVOTO PDF Pro: signed, interactive-form, or permission-restricted PDFs are preserved without modification.";
                }
                catch { Dispose(); throw; }
            }
        }

        /// <summary>
        /// Callers must hold Gate and close the returned page with FPDF_ClosePage. The index must
        /// lie between 0 and PageCount-1.
        /// </summary>
        internal IntPtr OpenPage(int index)
        {
            if (index < 0 || index >= PageCount) throw new ArgumentOutOfRangeException("index");
            IntPtr page = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDF_LoadPage")(Handle, index);
            if (page == IntPtr.Zero) throw new InvalidDataException("The requested PDF page cannot be decoded.");
            return page;
        }
        /// <summary>
        /// Reports PDFium's page size multiplied by the page's user unit, so a 612 x 792 page with
        /// user unit 2 reports 1224 x 1584. The rotation in quarter turns becomes degrees, so 3
        /// gives 270. NaN, infinite, zero or negative sizes throw.
        /// </summary>
        public PdfPageInfo GetPageInfo(int pageIndex)
        {
            lock (PdfiumNative.Gate)
            {
                IntPtr page = OpenPage(pageIndex);
                try
                {
                    double width = PdfiumNative.Bind<PdfiumNative.Float1>("FPDF_GetPageWidthF")(page);
                    double height = PdfiumNative.Bind<PdfiumNative.Float1>("FPDF_GetPageHeightF")(page);
                    if (double.IsNaN(width) || double.IsNaN(height) || double.IsInfinity(width) || double.IsInfinity(height) || width <= 0 || height <= 0)
                        throw new InvalidDataException("Invalid PDF page geometry.");
                    return new PdfPageInfo { WidthPoints = width * userUnits[pageIndex], HeightPoints = height * userUnits[pageIndex], RotationDegrees = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GetRotation")(page) * 90 };
                }
                finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page); }
            }
        }

        public Bitmap Render(int pageIndex, int pixelWidth, int additionalQuarterTurns)
        {
            lock (PdfiumNative.Gate)
            {
                PdfPageInfo info = GetPageInfo(pageIndex);
                // Maps any integer, including negatives, into the range 0 to 3; for example -1
                // becomes ((-1 % 4) + 4) % 4 = 3.
                int turns = ((additionalQuarterTurns % 4) + 4) % 4;
                // Ratio is output height per output width; an odd number of turns swaps the page's
                // sides, so the ratio is inverted.
                double ratio = turns % 2 == 0 ? info.HeightPoints / info.WidthPoints : info.WidthPoints / info.HeightPoints;
                // Width is clamped to 1..8192. If the projected height would pass 8192 or the area
                // would pass 16 million pixels, width shrinks by the stricter factor. Example: a
                // 595 x 842 page at 10000 requested gives width 8192 and projected height about
                // 11593. The area factor, about 0.410, is smaller than the height factor of 0.707,
                // so width becomes 3362 and height 4758.
                int width = Math.Max(1, Math.Min(8192, pixelWidth)); double projectedHeight = width * ratio;
                if (projectedHeight > 8192.0 || width * projectedHeight > 16000000.0)
                { double factor = Math.Min(8192.0 / projectedHeight, Math.Sqrt(16000000.0 / (width * projectedHeight))); width = Math.Max(1, (int)(width * factor)); }
                int height = Math.Max(1, (int)Math.Round(width * ratio));
                IntPtr page = OpenPage(pageIndex);
                IntPtr renderBitmap = IntPtr.Zero;
                Bitmap result = null;
                try
                {
                    renderBitmap = PdfiumNative.Bind<PdfiumNative.CreateBitmap>("FPDFBitmap_Create")(width, height, 1);
                    if (renderBitmap == IntPtr.Zero) throw new OutOfMemoryException("PDF render allocation failed.");
                    // Fills the whole native bitmap with 0xFFFFFFFF before PDFium draws onto it.
                    PdfiumNative.Bind<PdfiumNative.FillBitmap>("FPDFBitmap_FillRect")(renderBitmap, 0, 0, width, height, unchecked((uint)0xFFFFFFFF));
                    // The normalized turns go to PDFium as its rotation argument, matching the
                    // ratio used for the size.
                    PdfiumNative.Bind<PdfiumNative.RenderBitmap>("FPDF_RenderPageBitmap")(renderBitmap, page, 0, 0, width, height, turns, 0x01);
                    IntPtr buffer = PdfiumNative.Bind<PdfiumNative.Ptr1>("FPDFBitmap_GetBuffer")(renderBitmap);
                    int stride = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFBitmap_GetStride")(renderBitmap);
                    result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        // Copies one row at a time because the native stride and the GDI+ stride
                        // can differ; only width*4 bytes per row are copied, skipping any padding.
                        byte[] row = new byte[width * 4]; for (int y = 0; y < height; y++) { Marshal.Copy(IntPtr.Add(buffer, y * stride), row, 0, row.Length); Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length); }
                    }
                    finally { result.UnlockBits(data); }
                    // The caller owns the returned Bitmap. If anything fails after it is created,
                    // the catch disposes it, and the finally always releases the native bitmap and
                    // the page.
                    return result;
                }
                catch { if (result != null) result.Dispose(); throw; }
                finally
                {
                    if (renderBitmap != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDFBitmap_Destroy")(renderBitmap);
                    PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no text page can be loaded. A character count that is
        /// negative or above 2,000,000 throws.
        /// </summary>
        public string GetText(int pageIndex)
        {
            lock (PdfiumNative.Gate)
            {
                IntPtr page = OpenPage(pageIndex), text = IntPtr.Zero;
                try
                {
                    text = PdfiumNative.Bind<PdfiumNative.Ptr1>("FPDFText_LoadPage")(page);
                    if (text == IntPtr.Zero) return string.Empty;
                    int count = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFText_CountChars")(text);
                    if (count < 0 || count > 2000000) throw new InvalidDataException("PDF text exceeds safe page limits.");
                    // Leaves one extra slot for the terminator. The copied count includes that
                    // terminator, so copied-1 characters are kept, at most count, and a result of
                    // 0 or 1 gives an empty string.
                    ushort[] buffer = new ushort[count + 1];
                    int copied = PdfiumNative.Bind<PdfiumNative.GetText>("FPDFText_GetText")(text, 0, count, buffer);
                    char[] characters = new char[Math.Max(0, Math.Min(count, copied - 1))];
                    // UTF-16 code units are copied unchanged, so surrogate pairs stay intact.
                    for (int i = 0; i < characters.Length; i++) characters[i] = (char)buffer[i];
                    return new string(characters);
                }
                finally
                {
                    if (text != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDFText_ClosePage")(text);
                    PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page);
                }
            }
        }

        /// <summary>
        /// Skips annotations whose handle comes back zero. Every other annotation becomes one
        /// PdfComment built from its Contents and T strings and its subtype, and is closed right
        /// after it is read.
        /// </summary>
        public System.Collections.Generic.IList<PdfComment> GetComments(int pageIndex)
        {
            lock (PdfiumNative.Gate)
            {
                var result = new System.Collections.Generic.List<PdfComment>();
                IntPtr page = OpenPage(pageIndex);
                try
                {
                    int count = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GetAnnotCount")(page);
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr annotation = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDFPage_GetAnnot")(page, i);
                        if (annotation == IntPtr.Zero) continue;
                        try { result.Add(new PdfComment { Text = ReadString(annotation, "Contents"), Author = ReadString(annotation, "T"), Kind = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFAnnot_GetSubtype")(annotation) }); }
                        finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDFPage_CloseAnnot")(annotation); }
                    }
                    return result;
                }
                finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page); }
            }
        }

        /// <summary>
        /// Calls once with a null buffer to get the byte length, then again to fill the buffer. A
        /// length under 2 (nothing beyond a terminator) or over 1 MiB gives an empty string. The
        /// bytes are decoded as UTF-16LE with trailing zeros trimmed. The caller must hold Gate and
        /// an open annotation.
        /// </summary>
        private static string ReadString(IntPtr annotation, string key)
        {
            PdfiumNative.GetString read = PdfiumNative.Bind<PdfiumNative.GetString>("FPDFAnnot_GetStringValue");
            uint length = read(annotation, key, null, 0); if (length < 2 || length > 1024 * 1024) return string.Empty;
            byte[] buffer = new byte[length]; read(annotation, key, buffer, length);
            return Encoding.Unicode.GetString(buffer).TrimEnd('\0');
        }

        /// <summary>
        /// Calling it again does no more work, because handle is zeroed after closing and the pin
        /// is freed only while still allocated.
        /// </summary>
        public void Dispose()
        {
            lock (PdfiumNative.Gate)
            {
                if (handle != IntPtr.Zero) { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_CloseDocument")(handle); handle = IntPtr.Zero; }
                if (pinned.IsAllocated) pinned.Free();
            }
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer runs the same Dispose and takes Gate on the finalizer thread.
        /// </summary>
        ~PdfiumDocument() { Dispose(); }
    }
}
