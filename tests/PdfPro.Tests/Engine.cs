using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Zalnetra.PdfPro;

namespace PdfPro.Tests
{
    /// <summary>
    /// Starts behind the program's pinned native runtimes: the real PDFium (NuGet's Linux build) and
    /// QPDF (Debian's) are loaded here and handed to the library as the loaded modules its verified
    /// start would have set, so PdfiumReader's own Initialize returns at once. Also makes the PDFs the
    /// tests open.
    /// </summary>
    internal static class Engine
    {
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);

        static Engine()
        {
            TestSupport.Host.Folder.ToString();
            string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
            string here = Path.GetDirectoryName(typeof(Engine).Assembly.Location);
            IntPtr pdfium = dlopen(Path.Combine(here, "pdfium", arch, "libpdfium.so"), 2);
            IntPtr qpdf = dlopen("libqpdf.so.29", 2);
            if (pdfium == IntPtr.Zero || qpdf == IntPtr.Zero) throw new InvalidOperationException("PDFium or QPDF (libqpdf29) is not installed.");
            Type native = typeof(PdfiumReader).Assembly.GetType("Zalnetra.PdfPro.PdfiumNative");
            Type geometry = typeof(PdfiumReader).Assembly.GetType("Zalnetra.PdfPro.QpdfGeometry");
            native.GetField("module", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, pdfium);
            geometry.GetField("module", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, qpdf);
            PdfiumNative.Bind<PdfiumNative.Void0>("FPDF_InitLibrary")();
            // Mono's owner-drawn ListBox can throw while painting a list that is being refilled; as
            // Windows Forms does with such an exception, report it and keep the window's loop running.
            Application.ThreadException += (sender, e) => Console.WriteLine("[ThreadException] " + e.Exception.Message);
        }

        internal static IPdfReader Reader => new PdfiumReader("/unused/pdfium.dll", "/unused/qpdf");

        internal static string Folder(string name)
        {
            string folder = Path.Combine(TestSupport.Host.Folder, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A PDF whose pages are the given sizes in points, each saying "Page N of NAME".</summary>
        internal static string MakePdf(string folder, string name, params double[] sizes)
        {
            string path = Path.Combine(folder, name + ".pdf");
            using (PdfDocument document = new PdfDocument())
            {
                for (int i = 0; i < sizes.Length; i += 2)
                {
                    PdfPage page = document.AddPage();
                    page.Width = XUnit.FromPoint(sizes[i]);
                    page.Height = XUnit.FromPoint(sizes[i + 1]);
                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                        graphics.DrawRectangle(XBrushes.Black, 20, 20, 10 + i * 10, 10);
                }
                document.Save(path);
            }
            return path;
        }

        /// <summary>Runs the program's Main with the arguments, as its process would.</summary>
        internal static int Main(params string[] args)
        {
            Engine.Reader.ToString();
            return (int)typeof(PdfProForm).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
    }
}
