/*
 * IPdfReader opens a path and password into a disposable IPdfDocument, which exposes the source
 * path and SHA-256, the page count and edit permission, and for each page its info, a rendered
 * bitmap, text and comments.
 */
using System;

namespace Zalnetra.PdfPro
{
    public interface IPdfReader
    {
        IPdfDocument Open(string path, string password);
    }

    /// <summary>Engine-neutral view of one loaded PDF.</summary>
    public interface IPdfDocument : IDisposable
    {
        string SourcePath { get; }
        string SourceSha256 { get; }
        int PageCount { get; }
        bool CanEdit { get; }
        string EditRestriction { get; }
        PdfPageInfo GetPageInfo(int pageIndex);
        System.Drawing.Bitmap Render(int pageIndex, int pixelWidth, int additionalQuarterTurns);
        string GetText(int pageIndex);
        System.Collections.Generic.IList<PdfComment> GetComments(int pageIndex);
    }
}
