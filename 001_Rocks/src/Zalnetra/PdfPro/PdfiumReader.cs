/*
 * Its constructor loads and verifies PDFium, then initializes QpdfGeometry; each Open returns a
 * PdfiumDocument for one path and password.
 */
using System.Security.Cryptography;

namespace Zalnetra.PdfPro {
    public sealed class PdfiumReader : IPdfReader {
        public PdfiumReader(string runtimePath, string structuralRuntimeDirectory) {
            PdfiumNative.Initialize(runtimePath);
            QpdfGeometry.Initialize(structuralRuntimeDirectory);
        }
        public IPdfDocument Open(string path, string password) { return new PdfiumDocument(path, password); }
    }
}
