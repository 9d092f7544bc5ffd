/*
 * Loads the PDFium DLL into this process once, after checking its SHA-256 against a pinned value,
 * and then calls FPDF_InitLibrary. The module handle is static and shared. Initialize must have
 * succeeded before Bind is called, because Bind looks up exports in that handle. Callers turn each
 * export into one of the Cdecl delegate types declared here, and pass the sequential structs below
 * by reference or as arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace Zalnetra.PdfPro {
    /// <summary>Narrow, handwritten P/Invoke wrapper around the verified x64 PDFium runtime.</summary>
    internal static class PdfiumNative {
        /// <summary>
        /// Zero until a load succeeds; nothing in this class frees it, so once loaded it stays for
        /// the life of the process.
        /// </summary>
        private static nint module;
        /// <summary>
        /// Lowercase hex without dashes, the same format Initialize computes.
        /// </summary>
        internal const string DllSha256 = "04100c03e41cac1f979e36e5e26fb860bcb5a7461f53830d3c098716624a27a9";
        /// <summary>
        /// Initialize holds this lock for its whole run, so two threads cannot load or initialize
        /// the library at the same time.
        /// </summary>
        internal static readonly object Gate = new object();

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint LoadLibraryEx(string path, nint file, uint flags);

        /// <summary>
        /// Export names are ANSI strings, and ExactSpelling stops the marshaller from also trying
        /// names with an A or W suffix.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern nint GetProcAddress(nint module, string name);

        // Load the pinned PDFium dependency only from its absolute validated directory.
        internal static void Initialize(string dllPath) {
            lock (Gate) {
                // Any later call returns here, even with a different path; the first library that
                // loaded stays in use.
                if (module != IntPtr.Zero) return;
                // IntPtr.Size 8 means a 64-bit process; a 32-bit process cannot load the x64 DLL.
                if (IntPtr.Size != 8)
                    throw new PlatformNotSupportedException(
                        "BRIVOTO PDF Pro requires Windows x64.");
                // A relative path would let the loader search other folders, so only rooted paths
                // are accepted.
                if (!System.IO.Path.IsPathRooted(dllPath))
                    throw new ArgumentException(
                        "An absolute native runtime path is required.");
                using (var input = System.IO.File.OpenRead(dllPath))
                using (var sha = System.Security.Cryptography.SHA256.Create()) {
                    // BitConverter gives uppercase hex with dashes, so dashes are removed and case
                    // lowered to match DllSha256.
                    string actual = BitConverter.ToString(sha.ComputeHash(input))
                        .Replace("-", "").ToLowerInvariant();
                    if (actual != DllSha256) {
                        throw new System.IO.InvalidDataException(
                            "BRIVOTO PDF Pro runtime integrity check failed.");
                    }
                }
                // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR plus LOAD_LIBRARY_SEARCH_SYSTEM32: the DLL's
                // own dependencies are searched for only in its folder and in System32.
                module = LoadLibraryEx(System.IO.Path.GetFullPath(dllPath),
                    IntPtr.Zero, 0x00000100 | 0x00000800);
                if (module == IntPtr.Zero) {
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(), "Cannot load the BRIVOTO PDF Pro runtime.");
                }
                // Runs inside the lock right after the load, so FPDF_InitLibrary is called at most
                // once per process.
                var init = Bind<Void0>("FPDF_InitLibrary");
                init();
            }
        }

        /// <summary>
        /// Looks up the export in the loaded module and wraps it as delegate type T, which carries
        /// UnmanagedFunctionPointer so the call uses Cdecl. A missing export throws
        /// EntryPointNotFoundException with the export name.
        /// </summary>
        internal static T Bind<T>(string name) where T : class {
            nint symbol = GetProcAddress(module, name);
            if (symbol == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(symbol, typeof(T)) as T;
        }

        /// <summary>
        /// Sequential layout keeps fields in declaration order so memory matches the native
        /// structs; Quad holds four corner points and Rect four float edges.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct Point { internal float X, Y; }
        [StructLayout(LayoutKind.Sequential)] internal struct Quad {
            internal float X1, Y1, X2, Y2, X3, Y3, X4, Y4; }
        [StructLayout(LayoutKind.Sequential)] internal struct Rect {
            internal float Left, Top, Right, Bottom; }
        /// <summary>
        /// Write holds a raw native function pointer; if it is made from a managed delegate, that
        /// delegate must stay reachable for as long as native code may call it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct FileWriter {
            internal int Version; internal nint Write; }

        /// <summary>
        /// Each name describes a signature: a Ptr, Void, UInt, Int or Float prefix gives the return
        /// type, and the digit gives the number of handle arguments.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint Ptr0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Void0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint UInt0();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint UInt1(nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Int1(nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate float Float1(nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint Ptr1(nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Close(nint handle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint PtrInt(nint handle, int index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void SetInt(nint handle, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int IntInt(nint handle, int value);
        /// <summary>
        /// The password array is passed as a pointer to its first byte; data and size describe the
        /// memory to read.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint LoadMemory(nint data, nuint size, byte[] password);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int WriteBlock(nint self, nint data, uint size);
        /// <summary>
        /// ref passes the FileWriter's address, so native code receives a pointer to the struct.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Save(nint document, ref FileWriter writer, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint NewPage(
            nint document, int index, double width, double height);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint CreateBitmap(
            int width, int height, int alpha);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FillBitmap(
            nint bitmap, int left, int top, int width, int height, uint color);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetBitmap(
            nint pages, int count, nint image, nint bitmap);
        /// <summary>
        /// The font name is marshalled as an ANSI string, while TextValue below passes UTF-16.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate nint NewText(
            nint doc, [MarshalAs(UnmanagedType.LPStr)] string font, float size);
        /// <summary>
        /// [Out] copies the UTF-16 units written by native code back into buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int GetText(
            nint text, int start, int count, [Out] ushort[] buffer);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int TextValue(
            nint obj, [MarshalAs(UnmanagedType.LPWStr)] string text);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ObjectColor(
            nint obj, uint r, uint g, uint b, uint a);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void Transform(
            nint obj, double a, double b, double c, double d, double e, double f);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Import(
            nint target, nint source, int[] indices, uint count, int at);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void InsertObject(
            nint page, nint image);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ImageMatrix(
            nint image, double a, double b, double c, double d, double e, double f);
        /// <summary>
        /// pageX and pageY are written by the native call through the out parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int DeviceToPage(nint page, int x, int y,
            int width, int height, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void RenderBitmap(nint bitmap, nint page,
            int x, int y, int width, int height, int rotation, int flags);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetRect(nint annot, ref Rect rectangle);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetColor(nint annot, int type, uint r, uint g, uint b, uint a);
        /// <summary>
        /// The key goes out as ANSI, the value as UTF-16.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SetString(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key,
            [MarshalAs(UnmanagedType.LPWStr)] string value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int AppendObject(nint annot, nint obj);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int AddQuad(nint annot, ref Quad quad);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Border(nint annot, float horizontal,
            float vertical, float width);
        /// <summary>
        /// points is passed as a contiguous array of X,Y float pairs, with count as a pointer-sized
        /// unsigned integer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Ink(nint annot, Point[] points, nuint count);
        /// <summary>
        /// [Out] copies the bytes written by native code back into buffer, and length is passed
        /// alongside it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate uint GetString(nint annot,
            [MarshalAs(UnmanagedType.LPStr)] string key, [Out] byte[] buffer, uint length);
    }
}
