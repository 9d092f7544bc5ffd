/*
 * Builds an image-only PDF in which each requested image becomes one page of the requested size in
 * points. CreatePage redraws the image onto a white 32-bit bitmap, converting to grayscale if
 * asked. It copies the pixels into a PDFium bitmap and writes a one-page PDF to a temporary file
 * in the job folder. Create reopens each temporary file through the supplied reader, appends it to
 * one edit session, saves the combined result to the output path, and deletes the temporary files
 * whether or not this succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalnetra.PdfPro
{
    /// <summary>
    /// Emits image-only PDF fallback pages using PDFium's documented C API.
    /// </summary>
    internal static class PdfRasterWriter
    {
        internal static void Create(PdfRasterRequest request, string jobFolder, IPdfReader reader)
        {
            // Validation runs before any file is written.
            request.Validate(jobFolder);
            var generated = new List<string>();
            PdfEditSession session = null;
            try
            {
                for (int i = 0; i < request.Pages.Count; i++)
                {
                    // A GUID name per page avoids clashes within the job folder.
                    string path = Path.Combine(jobFolder, "converted-" + Guid.NewGuid().ToString("N") + ".pdf");
                    // The path is recorded before the file exists, so a page that fails partway is
                    // still deleted in the finally block.
                    generated.Add(path);
                    CreatePage(request.Pages[i], path, request.Grayscale);
                    IPdfDocument document = reader.Open(path, null);
                    // The first opened page starts the session and later pages are appended in
                    // request order.
                    if (session == null) session = new PdfEditSession(document);
                    else session.Append(document);
                }
                new PdfiumWriter().SaveCopy(session, request.OutputPath);
            }
            finally
            {
                if (session != null) session.Dispose();
                foreach (string path in generated) if (File.Exists(path)) File.Delete(path);
            }
        }
        private static void CreatePage(PdfRasterPage requested, string output, bool grayscale)
        {
            using (Image source = Image.FromFile(requested.ImagePath))
            {
                // The aspect check runs before any bitmap is allocated.
                PdfRasterSizing.ValidateAspect(source.Width, source.Height, requested.WidthPoints, requested.HeightPoints);
                const PixelFormat format = PixelFormat.Format32bppArgb;
                using (var bitmap = new Bitmap(source.Width, source.Height, format))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    using (var attributes = new ImageAttributes())
                    {
                        // White is painted first so transparent source pixels come out white.
                        graphics.Clear(Color.White);
                        // GDI+ multiplies each colour as a row vector, so every output R, G and B
                        // becomes 0.299R + 0.587G + 0.114B and alpha is kept. Pure red (255,0,0)
                        // becomes about 76 in each channel.
                        if (grayscale)
                            attributes.SetColorMatrix(new ColorMatrix(new[] {
                                new[] { .299f, .299f, .299f, 0f, 0f }, new[] { .587f, .587f, .587f, 0f, 0f },
                                new[] { .114f, .114f, .114f, 0f, 0f }, new[] { 0f, 0f, 0f, 1f, 0f },
                                new[] { 0f, 0f, 0f, 0f, 1f } }));
                        graphics.DrawImage(source, new Rectangle(0, 0, source.Width, source.Height),
                            0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                    }
                    // All native PDFium calls for this page happen while holding the shared gate.
                    lock (PdfiumNative.Gate)
                    {
                        IntPtr document = PdfiumNative.Bind<PdfiumNative.Ptr0>("FPDF_CreateNewDocument")();
                        IntPtr page = IntPtr.Zero, bitmapPtr = IntPtr.Zero, path = IntPtr.Zero;
                        bool inserted = false;
                        try
                        {
                            if (document == IntPtr.Zero) throw new OutOfMemoryException();
                            // Inserts the page at index 0 of the new document, sized in points.
                            page = PdfiumNative.Bind<PdfiumNative.NewPage>("FPDFPage_New")(document, 0,
                                requested.WidthPoints, requested.HeightPoints);
                            if (page == IntPtr.Zero) throw new InvalidOperationException("Cannot create a physically sized PDF page.");
                            // Alpha 0 creates a 4-byte-per-pixel BGRx bitmap, which has the same
                            // byte layout per pixel as GDI+ 32bppArgb.
                            bitmapPtr = PdfiumNative.Bind<PdfiumNative.CreateBitmap>("FPDFBitmap_Create")(
                                bitmap.Width, bitmap.Height, 0);
                            if (bitmapPtr == IntPtr.Zero) throw new OutOfMemoryException();
                            IntPtr buffer = PdfiumNative.Bind<PdfiumNative.Ptr1>("FPDFBitmap_GetBuffer")(bitmapPtr);
                            int stride = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFBitmap_GetStride")(bitmapPtr);
                            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                ImageLockMode.ReadOnly, format);
                            try
                            {
                                // Copies row by row because the GDI+ stride and the PDFium stride
                                // may differ. Each row carries width times 4 bytes of pixel data.
                                byte[] row = new byte[bitmap.Width * 4];
                                for (int y = 0; y < bitmap.Height; y++)
                                {
                                    Marshal.Copy(IntPtr.Add(data.Scan0, data.Stride * y), row, 0, row.Length);
                                    Marshal.Copy(row, 0, IntPtr.Add(buffer, stride * y), row.Length);
                                }
                            }
                            finally { bitmap.UnlockBits(data); }
                            // Despite its name, path holds the new image object.
                            path = PdfiumNative.Bind<PdfiumNative.Ptr1>("FPDFPageObj_NewImageObj")(document);
                            // SetBitmap receives no pages and a count of 0. The matrix scales the
                            // image's unit square to the full page width and height with no
                            // offset.
                            if (path == IntPtr.Zero || PdfiumNative.Bind<PdfiumNative.SetBitmap>("FPDFImageObj_SetBitmap")(
                                IntPtr.Zero, 0, path, bitmapPtr) == 0 || PdfiumNative.Bind<PdfiumNative.ImageMatrix>("FPDFImageObj_SetMatrix")(
                                path, requested.WidthPoints, 0d, 0d, requested.HeightPoints, 0d, 0d) == 0)
                                throw new InvalidOperationException("Cannot embed the complete Sheet image.");
                            // Once inserted the page owns the image object, so the finally block
                            // must not destroy it separately.
                            PdfiumNative.Bind<PdfiumNative.InsertObject>("FPDFPage_InsertObject")(page, path);
                            inserted = true;
                            // Content generation writes the inserted object into the page's
                            // content stream before the file is saved.
                            if (PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GenerateContent")(page) == 0)
                                throw new InvalidOperationException("Cannot generate raster PDF page content.");
                            PdfiumWriter.WriteFile(document, output);
                        }
                        finally
                        {
                            // Native objects are released in reverse order of creation, and only
                            // those that were created.
                            if (!inserted && path != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDFPageObj_Destroy")(path);
                            if (bitmapPtr != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDFBitmap_Destroy")(bitmapPtr);
                            if (page != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page);
                            if (document != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDF_CloseDocument")(document);
                        }
                    }
                }
            }
        }
    }
}
