/*
 * Loads a PDF from disk into a pinned in-memory snapshot and uses PDFium to read page geometry,
 * render bitmaps, extract text and list annotations. It also writes edited copies. PdfiumDocument
 * owns one native document handle. Every native call in this file runs under the shared
 * PdfiumNative.Gate lock, and each page, text page or annotation handle is closed in a finally
 * block once used. PdfiumWriter builds a new document by importing selected pages through each
 * source's Handle, then applies rotation and marks and saves to a temporary file. It reopens that
 * file as a PdfiumDocument to check page count and geometry, and only then moves it to the
 * destination.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace Zalnetra.PdfPro
{
 /// <summary>
 /// PDFium parses straight from the pinned snapshot, so the pin is released only in Dispose, after
 /// the native document is closed.
 /// </summary>
 internal sealed class PdfiumDocument : IPdfDocument, IDisposable
 {
  /// <summary>
  /// userUnits holds one scale factor per page index. It is read once at load and multiplies
  /// PDFium's point sizes in GetPageInfo.
  /// </summary>
  private GCHandle pinned; private IntPtr handle; private readonly byte[] snapshot; private double[] userUnits;
  public string SourcePath { get; private set; }
  /// <summary>
  /// Lower-case hex SHA-256 of the exact bytes that were loaded, so it describes the snapshot even
  /// if the file on disk changes later.
  /// </summary>
  public string SourceSha256 { get; private set; }
  public int PageCount { get; private set; }
  /// <summary>
  /// True only with no form, no signatures and the modify permission. PdfiumWriter refuses to save
  /// from any source where this is false.
  /// </summary>
  public bool CanEdit { get; private set; }
  public string EditRestriction { get; private set; }
  /// <summary>
  /// Throws once Dispose has zeroed the handle, so PdfiumWriter cannot import from a closed
  /// document.
  /// </summary>
  internal IntPtr Handle { get { if (handle == IntPtr.Zero) throw new ObjectDisposedException("PDF document"); return handle; } }
  internal PdfiumDocument(string path, string password)
  {
   SourcePath = Path.GetFullPath(path);
   var info = new FileInfo(SourcePath);
   // The size check runs before reading, so an empty or oversized file is never loaded. 536870912
   // bytes is 512 MB.
   if (!info.Exists || info.Length <= 0 || info.Length > 536870912L)
    throw new InvalidDataException("Open a non-empty PDF smaller than 512 MB.");
   snapshot = File.ReadAllBytes(SourcePath);
   using (SHA256 sha256 = SHA256.Create()) { SourceSha256 = BitConverter.ToString(sha256.ComputeHash(snapshot)).Replace("-", "").ToLowerInvariant(); }
   lock (PdfiumNative.Gate)
   {
    try
    {
     // The array stays pinned because the native document keeps reading this address after the
     // load call returns.
     pinned = GCHandle.Alloc(snapshot, GCHandleType.Pinned);
     // The trailing NUL makes the UTF-8 bytes a C string. The finally below wipes them after both
     // loaders have used them.
     byte[] passwordBytes = password == null ? null : Encoding.UTF8.GetBytes(password + "\0");
     try
     {
      handle = PdfiumNative.Bind<PdfiumNative.LoadMemory>("FPDF_LoadMemDocument64")(pinned.AddrOfPinnedObject(), new UIntPtr((uint)snapshot.Length), passwordBytes);
      // PDFium error 4 means a missing or wrong password, which gets its own exception so callers
      // can prompt rather than report damage.
      if (handle == IntPtr.Zero && PdfiumNative.Bind<PdfiumNative.UInt0>("FPDF_GetLastError")() == 4) throw new PdfPasswordException();
      if (handle == IntPtr.Zero) throw new InvalidDataException("The PDF is damaged, unsupported, or needs a password. Native error: " + PdfiumNative.Bind<PdfiumNative.UInt0>("FPDF_GetLastError")());
      PageCount = PdfiumNative.Bind<PdfiumNative.Int1>("FPDF_GetPageCount")(Handle);
      if (PageCount < 1 || PageCount > 10000) throw new InvalidDataException("Unsupported PDF page count.");
      // User units are read from the same pinned bytes and password, giving one entry per page
      // index up to PageCount.
      userUnits = QpdfGeometry.ReadUserUnits(pinned.AddrOfPinnedObject(), snapshot.Length, passwordBytes, PageCount);
     }
     finally { if (passwordBytes != null) Array.Clear(passwordBytes, 0, passwordBytes.Length); }
     int formType = PdfiumNative.Bind<PdfiumNative.Int1>("FPDF_GetFormType")(Handle);
     int signatures = PdfiumNative.Bind<PdfiumNative.Int1>("FPDF_GetSignatureCount")(Handle);
     uint permissions = PdfiumNative.Bind<PdfiumNative.UInt1>("FPDF_GetDocPermissions")(Handle);
     // Bit value 8 is the modify-contents permission in the PDF permission flags. Any form type
     // other than 0, or any signature, also makes the document read-only.
     CanEdit = formType == 0 && signatures == 0 && (permissions & 8u) != 0u;
     EditRestriction = CanEdit ? string.Empty : "This document is read-only in BRIVOTO PDF Pro: signed, interactive-form, or permission-restricted PDFs are preserved without modification.";
    }
    catch { Dispose(); throw; }
   }
  }
  /// <summary>
  /// Callers must hold PdfiumNative.Gate and close the returned page with FPDF_ClosePage.
  /// </summary>
  internal IntPtr OpenPage(int index)
  {
   if (index < 0 || index >= PageCount) throw new ArgumentOutOfRangeException("index");
   IntPtr page = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDF_LoadPage")(Handle, index);
   if (page == IntPtr.Zero) throw new InvalidDataException("The requested PDF page cannot be decoded.");
   return page;
  }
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
     // PDFium reports rotation as a quarter-turn count from 0 to 3, turned here into degrees.
     // Sizes are the page box scaled by that page's user unit.
     return new PdfPageInfo { WidthPoints = width * userUnits[pageIndex], HeightPoints = height * userUnits[pageIndex], RotationDegrees = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GetRotation")(page) * 90 };
    }
    finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page); }
   }
  }
  public System.Drawing.Bitmap Render(int pageIndex, int pixelWidth, int additionalQuarterTurns)
  {
   lock (PdfiumNative.Gate)
   {
    PdfPageInfo info = GetPageInfo(pageIndex);
    // Normalizes any turn count to 0 to 3: -1 becomes 3 and 5 becomes 1.
    int extraTurns = ((additionalQuarterTurns % 4) + 4) % 4;
    // With an odd number of extra turns the output is landscape for a portrait page, so the aspect
    // ratio is inverted.
    double ratio = (extraTurns % 2 == 0) ? info.HeightPoints / info.WidthPoints : info.WidthPoints / info.HeightPoints;
    int width = Math.Max(1, Math.Min(8192, pixelWidth));
    double projectedHeight = width * ratio;
    // Caps each side at 8192 pixels and the total at 16 million. A 612 by 792 point page asked at
    // 10000 pixels clamps to 8192 wide, projects about 10601 high, and scales by about 0.429,
    // giving 3516 by 4550.
    if (projectedHeight > 8192 || width * projectedHeight > 16000000)
    {
     double scale = Math.Min(8192d / projectedHeight, Math.Sqrt(16000000d / (width * projectedHeight)));
     width = Math.Max(1, (int)(width * scale));
    }
    int height = Math.Max(1, (int)Math.Round(width * ratio));
    var page = OpenPage(pageIndex);
    IntPtr bitmap = IntPtr.Zero;
    System.Drawing.Bitmap result = null;
    try
    {
     // The final argument requests an alpha channel, giving 4 bytes per pixel to match the 32-bit
     // ARGB copy below.
     bitmap = PdfiumNative.Bind<PdfiumNative.CreateBitmap>("FPDFBitmap_Create")(width, height, 1);
     if (bitmap == IntPtr.Zero) throw new OutOfMemoryException("PDF render allocation failed.");
     // The white fill gives transparent page areas a paper background before PDFium draws.
     PdfiumNative.Bind<PdfiumNative.FillBitmap>("FPDFBitmap_FillRect")(bitmap, 0, 0, width, height, 0xFFFFFFFF);
     // Flag 0x01 draws annotations with the page content. extraTurns is passed as PDFium's rotate
     // argument, so the bitmap comes out already turned.
     PdfiumNative.Bind<PdfiumNative.RenderBitmap>("FPDF_RenderPageBitmap")(bitmap, page, 0, 0, width, height, extraTurns, 0x01);
     IntPtr buffer = PdfiumNative.Bind<PdfiumNative.Ptr1>("FPDFBitmap_GetBuffer")(bitmap);
     int stride = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFBitmap_GetStride")(bitmap);
     result = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
     var data = result.LockBits(new System.Drawing.Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
     try
     {
      // Rows are copied one by one because PDFium's stride and GDI+'s stride can differ. Only
      // width times 4 bytes of each row are pixels.
      var row = new byte[width * 4];
      for (int y = 0; y < height; y++)
      {
       Marshal.Copy(IntPtr.Add(buffer, y * stride), row, 0, row.Length);
       Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
      }
     }
     finally { result.UnlockBits(data); }
     return result;
    }
    catch { if (result != null) result.Dispose(); throw; }
    finally
    {
     if (bitmap != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDFBitmap_Destroy")(bitmap);
     PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page);
    }
   }
  }
  public string GetText(int pageIndex)
  {
   lock (PdfiumNative.Gate)
   {
    IntPtr page = OpenPage(pageIndex), textPage = IntPtr.Zero;
    try
    {
     textPage = PdfiumNative.Bind<PdfiumNative.Ptr1>("FPDFText_LoadPage")(page);
     // A page with no loadable text layer yields an empty string rather than an error.
     if (textPage == IntPtr.Zero) return string.Empty;
     int count = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFText_CountChars")(textPage);
     if (count < 0 || count > 2000000) throw new InvalidDataException("PDF text exceeds safe page limits.");
     // One extra slot leaves room for the terminating NUL that PDFium writes.
     var storage = new ushort[count + 1];
     int copied = PdfiumNative.Bind<PdfiumNative.GetText>("FPDFText_GetText")(textPage, 0, count, storage);
     // The returned count includes that NUL, so 6 copied for 5 characters gives 5. A return of 0
     // or 1 gives an empty string.
     var chars = new char[Math.Max(0, Math.Min(count, copied - 1))];
     // UTF-16 units are copied as they are, so surrogate pairs stay as two chars.
     for (int i = 0; i < chars.Length; i++) chars[i] = (char)storage[i];
     return new string(chars);
    }
    finally
    {
     if (textPage != IntPtr.Zero) PdfiumNative.Bind<PdfiumNative.Close>("FPDFText_ClosePage")(textPage);
     PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page);
    }
   }
  }
  /// <summary>
  /// Lists every annotation on the page, not only notes. Kind holds PDFium's raw subtype number.
  /// </summary>
  public IList<PdfComment> GetComments(int pageIndex)
  {
   lock (PdfiumNative.Gate)
   {
    var comments = new List<PdfComment>();
    IntPtr page = OpenPage(pageIndex);
    try
    {
     int count = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GetAnnotCount")(page);
     for (int i = 0; i < count; i++)
     {
      IntPtr annotation = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDFPage_GetAnnot")(page, i);
      // Annotations PDFium cannot open are skipped, so the list can be shorter than count.
      if (annotation == IntPtr.Zero) continue;
      try { comments.Add(new PdfComment { Text = ReadString(annotation, "Contents"), Author = ReadString(annotation, "T"), Kind = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFAnnot_GetSubtype")(annotation) }); }
      finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDFPage_CloseAnnot")(annotation); }
     }
     return comments;
    }
    finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page); }
   }
  }
  private static string ReadString(IntPtr annotation, string key)
  {
   var read = PdfiumNative.Bind<PdfiumNative.GetString>("FPDFAnnot_GetStringValue");
   // The first call with no buffer returns the needed byte size, including a two-byte UTF-16
   // terminator. For "Hi" that is 6.
   uint required = read(annotation, key, null, 0);
   // Below 2 means missing or empty. Values above 1 MB are returned as empty instead of being
   // allocated.
   if (required < 2 || required > 1048576u) return string.Empty;
   var bytes = new byte[required];
   read(annotation, key, bytes, required);
   // The terminator decodes as a NUL char, which TrimEnd removes.
   return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
  }
  /// <summary>
  /// Closes the native document before unpinning the bytes it reads. A second call changes nothing
  /// because both steps check their state first.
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
  /// The finalizer frees the handle and pin when Dispose was never called.
  /// </summary>
  ~PdfiumDocument() { Dispose(); }
 }
 public sealed class PdfiumWriter : IPdfWriter
 {
  /// <summary>
  /// Saves all session pages in session order by passing indexes 0 to Count-1 to SavePages.
  /// </summary>
  public void SaveCopy(PdfEditSession session, string destination) { if (session == null) throw new ArgumentNullException("session"); SavePages(session, Enumerable.Range(0, session.Pages.Count).ToArray(), destination); }
  public void SavePages(PdfEditSession session, IList<int> selectedPages, string destination)
  {
   if (session == null) throw new ArgumentNullException("session");
   if (selectedPages == null || selectedPages.Count == 0) throw new ArgumentException("Choose at least one page.");
   string final = Path.GetFullPath(destination);
   if (!string.Equals(Path.GetExtension(final), ".pdf", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("The destination must have a .pdf extension.");
   // Every session source is checked, not only those with selected pages, so one read-only source
   // blocks any save.
   foreach (IPdfDocument source in session.Sources)
   {
    // Stops a save from overwriting a loaded source, comparing full paths case-insensitively.
    if (string.Equals(final, source.SourcePath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Save As preserves the original. Choose a different file name.");
    if (!source.CanEdit) throw new InvalidOperationException(source.EditRestriction);
   }
   if (File.Exists(final) || Directory.Exists(final)) throw new IOException("The destination already exists. Choose a new file name.");
   foreach (int selectedPage in selectedPages)
    if (selectedPage < 0 || selectedPage >= session.Pages.Count) throw new ArgumentOutOfRangeException("selectedPages");
   string directory = Path.GetDirectoryName(final);
   if (!Directory.Exists(directory)) throw new DirectoryNotFoundException(directory);
   // The temporary file sits in the destination folder, so the final File.Move is a rename on the
   // same volume. The GUID keeps concurrent saves apart.
   string temporary = Path.Combine(directory, ".brivoto-pdf-" + Guid.NewGuid().ToString("N") + ".tmp");
   bool finished = false;
   try
   {
    lock (PdfiumNative.Gate)
    {
     IntPtr newDocument = PdfiumNative.Bind<PdfiumNative.Ptr0>("FPDF_CreateNewDocument")();
     if (newDocument == IntPtr.Zero) throw new InvalidOperationException("Cannot create the PDF copy.");
     try
     {
      // outputIndex counts pages imported so far, so each import appends. A page index may appear
      // more than once in selectedPages.
      int outputIndex = 0;
      foreach (int selectedPage in selectedPages)
      {
       PdfEditPage element = session.Pages[selectedPage];
       PdfiumDocument source = element.Source as PdfiumDocument;
       // Only PdfiumDocument exposes a native handle to import from, so any other IPdfDocument
       // stops the save.
       if (source == null) throw new NotSupportedException("This writer requires a compatible PDFium source snapshot.");
       Require(PdfiumNative.Bind<PdfiumNative.Import>("FPDF_ImportPagesByIndex")(newDocument, source.Handle, new[] { element.SourcePage }, 1u, outputIndex), "Page import failed.");
       IntPtr page = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDF_LoadPage")(newDocument, outputIndex++);
       if (page == IntPtr.Zero) throw new InvalidDataException("The copied page cannot be opened.");
       try
       {
        int rotation = PdfiumNative.Bind<PdfiumNative.Int1>("FPDFPage_GetRotation")(page);
        // Adds the extra turns to the imported rotation modulo 4. A rotation of 1 with 3 extra
        // turns becomes 0.
        PdfiumNative.Bind<PdfiumNative.SetInt>("FPDFPage_SetRotation")(page, (((rotation + element.AdditionalQuarterTurns) % 4) + 4) % 4);
        foreach (PdfMark mark in element.Marks) AddMark(newDocument, page, mark);
       }
       finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_ClosePage")(page); }
      }
      // Writing happens while newDocument is still open. The finally closes it before the
      // verification pass.
      WriteFile(newDocument, temporary);
     }
     finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDF_CloseDocument")(newDocument); }
     // Reopens the saved file through the same loader, so damage or a wrong page count surfaces
     // before the destination exists.
     using (var saved = new PdfiumDocument(temporary, null))
     {
      if (saved.PageCount != selectedPages.Count) throw new InvalidDataException("Saved PDF page count verification failed.");
      for (int i = 0; i < selectedPages.Count; i++)
      {
       PdfEditPage element = session.Pages[selectedPages[i]];
       PdfPageInfo expected = element.Source.GetPageInfo(element.SourcePage);
       PdfPageInfo actual = saved.GetPageInfo(i);
       double width = element.AdditionalQuarterTurns % 2 == 0 ? expected.WidthPoints : expected.HeightPoints;
       double height = element.AdditionalQuarterTurns % 2 == 0 ? expected.HeightPoints : expected.WidthPoints;
       // Odd turns swap width and height, with a tolerance of 0.05 points. A 612 by 792 source at
       // 90 degrees with one extra turn must come back 792 by 612 at 180.
       if (Math.Abs(width - actual.WidthPoints) > 0.05 || Math.Abs(height - actual.HeightPoints) > 0.05 || actual.RotationDegrees != (((expected.RotationDegrees + element.AdditionalQuarterTurns * 90) % 360) + 360) % 360)
        throw new InvalidDataException("Saved PDF geometry verification failed.");
      }
     }
    }
    // The move happens only after verification. File.Move throws if a file appeared at the
    // destination in the meantime.
    File.Move(temporary, final);
    finished = true;
   }
   finally
   {
    // Any failure, including a verification mismatch, removes the temporary file.
    if (!finished && File.Exists(temporary)) File.Delete(temporary);
   }
  }
  internal static void WriteFile(IntPtr document, string path)
  {
   Exception callbackError = null;
   // CreateNew throws if the path exists instead of truncating it.
   using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
   {
    var buffer = new byte[65536];
    // PDFium may call this many times with blocks of any size. Each block goes through the 64 KB
    // buffer, so 150000 bytes are written as 65536, 65536 and 18928.
    PdfiumNative.WriteBlock writer = delegate (IntPtr self, IntPtr data, uint size)
    {
     try
     {
      for (long offset = 0; offset < size; offset += buffer.Length)
      {
       int count = (int)Math.Min(buffer.Length, size - offset);
       Marshal.Copy(new IntPtr(data.ToInt64() + offset), buffer, 0, count);
       output.Write(buffer, 0, count);
      }
      return 1;
     }
     catch (Exception error) { callbackError = error; return 0; }
    };
    var fileWriter = new PdfiumNative.FileWriter { Version = 1, Write = Marshal.GetFunctionPointerForDelegate<PdfiumNative.WriteBlock>(writer) };
    // Flag 2 requests a full, non-incremental save of the new document.
    int result = PdfiumNative.Bind<PdfiumNative.Save>("FPDF_SaveAsCopy")(document, ref fileWriter, 2u);
    // The function pointer does not root the delegate, so it is kept alive until the native save
    // has returned.
    GC.KeepAlive(writer);
    if (callbackError != null) throw new IOException("PDF write failed; the original is unchanged.", callbackError);
    Require(result, "PDF save failed; the original is unchanged.");
    // Flush(true) forces the bytes to disk before the file is reopened and moved.
    output.Flush(true);
   }
  }
  /// <summary>
  /// Treats the point as a fraction of the page clamped to 0..1 and places it on a 100000-unit
  /// unrotated device grid. PDFium then maps it to page space, so 0.5, 0.25 starts as device 50000,
  /// 25000.
  /// </summary>
  private static PdfiumNative.Point ToPage(IntPtr page, System.Drawing.PointF point)
  {
   if (float.IsNaN(point.X) || float.IsNaN(point.Y) || float.IsInfinity(point.X) || float.IsInfinity(point.Y)) throw new ArgumentException("Invalid annotation coordinates.");
   double x, y;
   int deviceX = (int)Math.Round((double)(Math.Max(0f, Math.Min(1f, point.X)) * 100000f));
   int deviceY = (int)Math.Round((double)(Math.Max(0f, Math.Min(1f, point.Y)) * 100000f));
   Require(PdfiumNative.Bind<PdfiumNative.DeviceToPage>("FPDF_DeviceToPage")(page, 0, 0, 100000, 100000, 0, deviceX, deviceY, out x, out y), "Annotation placement failed.");
   return new PdfiumNative.Point { X = (float)x, Y = (float)y };
  }
  private static void AddMark(IntPtr document, IntPtr page, PdfMark mark)
  {
   // PDFium subtypes are 1 for a text note, 9 for highlight, 15 for ink, and 13 (stamp) for every
   // other kind.
   int subtype = mark.Kind == PdfMarkKind.Comment ? 1 : mark.Kind == PdfMarkKind.Highlight ? 9 : mark.Kind == PdfMarkKind.Ink ? 15 : 13;
   IntPtr annotation = PdfiumNative.Bind<PdfiumNative.PtrInt>("FPDFPage_CreateAnnot")(page, subtype);
   if (annotation == IntPtr.Zero) throw new InvalidOperationException("The annotation cannot be created.");
   try
   {
    System.Drawing.RectangleF bounds = mark.Bounds;
    PdfiumNative.Point topLeft = ToPage(page, new System.Drawing.PointF(bounds.Left, bounds.Top));
    PdfiumNative.Point topRight = ToPage(page, new System.Drawing.PointF(bounds.Right, bounds.Top));
    PdfiumNative.Point bottomLeft = ToPage(page, new System.Drawing.PointF(bounds.Left, bounds.Bottom));
    PdfiumNative.Point bottomRight = ToPage(page, new System.Drawing.PointF(bounds.Right, bounds.Bottom));
    // Device y grows downward and page y upward, so the rectangle takes the min and max over all
    // four mapped corners.
    var rect = new PdfiumNative.Rect
    {
     Left = Math.Min(Math.Min(topLeft.X, topRight.X), Math.Min(bottomLeft.X, bottomRight.X)),
     Right = Math.Max(Math.Max(topLeft.X, topRight.X), Math.Max(bottomLeft.X, bottomRight.X)),
     Top = Math.Max(Math.Max(topLeft.Y, topRight.Y), Math.Max(bottomLeft.Y, bottomRight.Y)),
     Bottom = Math.Min(Math.Min(topLeft.Y, topRight.Y), Math.Min(bottomLeft.Y, bottomRight.Y))
    };
    Require(PdfiumNative.Bind<PdfiumNative.SetRect>("FPDFAnnot_SetRect")(annotation, ref rect), "Annotation rectangle failed.");
    Require(PdfiumNative.Bind<PdfiumNative.SetString>("FPDFAnnot_SetStringValue")(annotation, "Contents", mark.Text ?? string.Empty), "Comment text failed.");
    Require(PdfiumNative.Bind<PdfiumNative.SetString>("FPDFAnnot_SetStringValue")(annotation, "T", "BRIVOTO PDF Pro"), "Annotation author failed.");
    // Flag 4 is the PDF print flag, so the mark prints with the page.
    Require(PdfiumNative.Bind<PdfiumNative.IntInt>("FPDFAnnot_SetFlags")(annotation, 4), "Annotation print flag failed.");
    bool highlight = mark.Kind == PdfMarkKind.Highlight;
    // Highlights use a translucent yellow (alpha 100); all other marks use an opaque red.
    Require(PdfiumNative.Bind<PdfiumNative.SetColor>("FPDFAnnot_SetColor")(annotation, 0, 220u, highlight ? 180u : 40u, 30u, highlight ? 100u : 255u), "Annotation color failed.");
    if (highlight)
    {
     var quad = new PdfiumNative.Quad { X1 = topLeft.X, Y1 = topLeft.Y, X2 = topRight.X, Y2 = topRight.Y, X3 = bottomLeft.X, Y3 = bottomLeft.Y, X4 = bottomRight.X, Y4 = bottomRight.Y };
     Require(PdfiumNative.Bind<PdfiumNative.AddQuad>("FPDFAnnot_AppendAttachmentPoints")(annotation, ref quad), "Highlight bounds failed.");
    }
    else if (mark.Kind == PdfMarkKind.Ink)
    {
     // Ink needs at least two points. Each point is mapped with ToPage like the bounds.
     if (mark.Points.Count < 2) throw new ArgumentException("A freehand stroke requires two points.");
     PdfiumNative.Point[] points = mark.Points.Select(point => ToPage(page, point)).ToArray();
     if (PdfiumNative.Bind<PdfiumNative.Ink>("FPDFAnnot_AddInkStroke")(annotation, points, new UIntPtr((uint)points.Length)) < 0) throw new InvalidOperationException("Freehand stroke failed.");
     Require(PdfiumNative.Bind<PdfiumNative.Border>("FPDFAnnot_SetBorder")(annotation, 0f, 0f, 1.5f), "Freehand width failed.");
    }
    else if (mark.Kind == PdfMarkKind.Stamp)
    {
     string caption = string.IsNullOrWhiteSpace(mark.Text) ? "APPROVED" : mark.Text;
     // Only printable ASCII from space to tilde is accepted, because the caption is drawn with a
     // standard base font.
     if (caption.Any(value => value < ' ' || value > '~')) throw new NotSupportedException("Stamp captions currently use single-line Latin text. Comments support Unicode.");
     // The font size scales with box width per character and is clamped from 6 to 24. A
     // 100-point-wide box with "APPROVED" gives 100 / 8 × 1.4 = 17.5.
     IntPtr text = PdfiumNative.Bind<PdfiumNative.NewText>("FPDFPageObj_NewTextObj")(document, "Helvetica-Bold", Math.Max(6f, Math.Min(24f, (rect.Right - rect.Left) / Math.Max(1, caption.Length) * 1.4f)));
     if (text == IntPtr.Zero) throw new InvalidOperationException("Stamp font could not be created.");
     // Once appended, the annotation owns the text object. It is destroyed here only if appending
     // never happened.
     bool appended = false;
     try
     {
      Require(PdfiumNative.Bind<PdfiumNative.TextValue>("FPDFText_SetText")(text, caption), "Stamp text failed.");
      Require(PdfiumNative.Bind<PdfiumNative.ObjectColor>("FPDFPageObj_SetFillColor")(text, 180u, 32u, 32u, 255u), "Stamp color failed.");
      // Moves the text 2 points right and 4 points up from the rectangle's lower-left corner.
      PdfiumNative.Bind<PdfiumNative.Transform>("FPDFPageObj_Transform")(text, 1d, 0d, 0d, 1d, rect.Left + 2f, rect.Bottom + 4f);
      Require(PdfiumNative.Bind<PdfiumNative.AppendObject>("FPDFAnnot_AppendObject")(annotation, text), "Stamp appearance failed.");
      appended = true;
     }
     finally { if (!appended) PdfiumNative.Bind<PdfiumNative.Close>("FPDFPageObj_Destroy")(text); }
    }
   }
   finally { PdfiumNative.Bind<PdfiumNative.Close>("FPDFPage_CloseAnnot")(annotation); }
  }
  /// <summary>
  /// The PDFium calls passed here report failure as 0, which becomes an exception carrying the
  /// given message.
  /// </summary>
  private static void Require(int result, string message)
  {
   if (result == 0) throw new InvalidOperationException(message);
  }
 }
}
