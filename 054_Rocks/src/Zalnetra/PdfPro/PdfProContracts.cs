/*
 * Declares the reading and writing contracts for PDF documents, the annotation kinds, and the
 * enums for engineering file types and review records. Documents come from IPdfReader.Open and,
 * being IDisposable, are meant to be disposed after use. IPdfWriter saves an edit session to a
 * destination path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zalnetra.PdfPro {
public interface IPdfDocument : IDisposable {
    string SourcePath { get; }
    string SourceSha256 { get; }
    int PageCount { get; }
    bool CanEdit { get; }
    string EditRestriction { get; }
    PdfPageInfo GetPageInfo(int pageIndex);
    Bitmap Render(int pageIndex, int pixelWidth, int additionalQuarterTurns);
    string GetText(int pageIndex);
    IList<PdfComment> GetComments(int pageIndex);
}

public interface IPdfReader {
    IPdfDocument Open(string path, string password);
}

public interface IPdfWriter {
    void SaveCopy(PdfEditSession session, string destination);
}

public enum PdfMarkKind {
    Comment,
    Highlight,
    Ink,
    Stamp
}

internal static class PdfProVersion {
    internal const string Value = "0.1.3";
}
}

namespace Zalnetra.PdfPro.Engineering {
public enum EngineeringFileKind {
    Pdf,
    Ifc,
    Rvt
}
}

namespace Zalnetra.PdfPro.Review {
public enum ReviewKind {
    Length,
    Area,
    Count,
    Note
}

public enum ReviewStatus {
    Open,
    Reviewed,
    Resolved
}

/// <summary>
/// Millimeters is declared first, so it is zero and is the value of any ReviewUnit field that is
/// never assigned.
/// </summary>
public enum ReviewUnit {
    Millimeters,
    Centimeters,
    Meters,
    Inches,
    Feet
}
}
