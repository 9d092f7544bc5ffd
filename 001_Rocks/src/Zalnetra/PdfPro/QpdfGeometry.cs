/*
 * Verifies a set of QPDF runtime DLLs in a given directory, loads the library once, and reads each
 * page's /UserUnit from a PDF held in unmanaged memory. Initialize must succeed before
 * ReadUserUnits. It hashes every listed file against its pin, then loads qpdf30.dll and stores the
 * handle that Bind uses for every export lookup. ReadUserUnits checks QPDF's error flag after
 * every native step. A missing key counts as a unit of 1.0; a non-numeric or out-of-range value
 * throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Zalnetra.PdfPro
{
    /// <summary>
    /// Read-only QPDF structural adapter over in-memory byte snapshots.  The
    /// native object is always cleaned up after each read.
    /// </summary>
    internal static class QpdfGeometry
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Delegates mirror the C signatures of QPDF exports and use the cdecl calling convention.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Cleanup(ref IntPtr document);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Void1(IntPtr document);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetInt(IntPtr document, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Read(IntPtr document, [MarshalAs(UnmanagedType.LPStr)] string description, IntPtr data, ulong length, byte[] password);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Int1(IntPtr document);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Page(IntPtr document, UIntPtr index);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Key(IntPtr document, uint obj, [MarshalAs(UnmanagedType.LPStr)] string key);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Kind(IntPtr document, uint obj);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate double Number(IntPtr document, uint obj);

        /// <summary>
        /// Zero until Initialize succeeds; set only under PdfiumNative.Gate.
        /// </summary>
        private static IntPtr module;
        /// <summary>
        /// Each entry is "file name|SHA-256". The computed hex is lower-cased before comparison, so
        /// the pins must be lower-case too.
        /// </summary>
        private static readonly string[] RuntimeHashes = {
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
        /// Calls after a successful load return at once. File.OpenRead throws if any listed file is
        /// missing, so the whole set must be present before anything is loaded.
        /// </summary>
        internal static void Initialize(string directory)
        {
            lock (PdfiumNative.Gate)
            {
                if (module != IntPtr.Zero) return;
                if (!System.IO.Path.IsPathRooted(directory)) throw new ArgumentException("An absolute QPDF runtime directory is required.");
                foreach (string entry in RuntimeHashes)
                {
                    string[] pins = entry.Split('|');
                    using (var input = System.IO.File.OpenRead(System.IO.Path.Combine(directory, pins[0])))
                    using (var hash = System.Security.Cryptography.SHA256.Create())
                        if (BitConverter.ToString(hash.ComputeHash(input)).Replace("-", "").ToLowerInvariant() != pins[1])
                            throw new System.IO.InvalidDataException("BRIVOTO PDF Pro structural runtime integrity check failed: " + pins[0]);
                }
                // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_SYSTEM32: dependencies
                // resolve only from the DLL's own directory and System32.
                module = LoadLibraryEx(System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), "qpdf30.dll"),
                    IntPtr.Zero, 0x00000100 | 0x00000800);
                // On failure module stays zero, so a later call verifies and tries again.
                if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        /// <summary>
        /// Reads length bytes at snapshot. The password bytes are passed to QPDF unchanged. Returns
        /// one unit per page, in page order, and throws unless the page count equals expectedPages.
        /// </summary>
        internal static double[] ReadUserUnits(IntPtr snapshot, int length, byte[] password, int expectedPages)
        {
            if (module == IntPtr.Zero) throw new InvalidOperationException("The structural PDF runtime is unavailable.");
            IntPtr document = Bind<Init>("qpdf_init")();
            if (document == IntPtr.Zero) throw new OutOfMemoryException("PDF inspection allocation failed.");
            try
            {
                // Errors are silenced so they surface only through Check. Recovery is off, so a
                // damaged file fails instead of being silently repaired.
                Bind<Void1>("qpdf_silence_errors")(document);
                Bind<SetInt>("qpdf_set_suppress_warnings")(document, 1);
                Bind<SetInt>("qpdf_set_attempt_recovery")(document, 0);
                // The return code is not used; Check reads the error state instead.
                Bind<Read>("qpdf_read_memory")(document, "BRIVOTO PDF snapshot", snapshot, unchecked((ulong)length), password);
                Check(document);
                int pages = Bind<Int1>("qpdf_get_num_pages")(document);
                Check(document);
                if (pages != expectedPages) throw new System.IO.InvalidDataException("PDF page structure is inconsistent.");
                double[] values = new double[pages];
                for (int i = 0; i < pages; i++)
                {
                    // The page index is passed as a size_t, hence UIntPtr.
                    uint page = Bind<Page>("qpdf_get_page_n")(document, new UIntPtr(unchecked((uint)i)));
                    Check(document);
                    // Looks up /UserUnit in the page's dictionary.
                    uint userUnit = Bind<Key>("qpdf_oh_get_key")(document, page, "/UserUnit");
                    Check(document);
                    int absent = Bind<Kind>("qpdf_oh_is_null")(document, userUnit);
                    Check(document);
                    // Without the key the page uses the PDF default of 1.0, a unit of 1/72 inch.
                    if (absent != 0) { values[i] = 1.0; continue; }
                    int number = Bind<Kind>("qpdf_oh_is_number")(document, userUnit);
                    Check(document);
                    if (number == 0) throw new System.IO.InvalidDataException("The page unit is not numeric.");
                    values[i] = Bind<Number>("qpdf_oh_get_numeric_value")(document, userUnit);
                    Check(document);
                    // The unit must be finite, above zero and no more than 75000.
                    if (double.IsNaN(values[i]) || double.IsInfinity(values[i])
                        || values[i] <= 0 || values[i] > 75000)
                        throw new System.IO.InvalidDataException("The PDF page has an invalid physical unit.");
                }
                return values;
            }
            finally { Bind<Cleanup>("qpdf_cleanup")(ref document); }
        }
        /// <summary>
        /// Any pending QPDF error becomes an InvalidDataException whose message states that the
        /// source is unchanged.
        /// </summary>
        private static void Check(IntPtr document)
        {
            if (Bind<Int1>("qpdf_has_error")(document) != 0) throw new System.IO.InvalidDataException("The PDF structure is damaged, unsupported, or password-protected. The source is unchanged.");
        }
        /// <summary>
        /// Resolves the export from the loaded module on every call; a missing export throws
        /// EntryPointNotFoundException.
        /// </summary>
        private static T Bind<T>(string name) where T : class
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }
    }
}
