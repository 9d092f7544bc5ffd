using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zalnetra.PdfPro
{
    /// <summary>Displayed size of one page in points (user units applied) and its own rotation.</summary>
    public sealed class PdfPageInfo
    {
        public double WidthPoints { get; set; }
        public double HeightPoints { get; set; }
        public int RotationDegrees { get; set; }
    }

    /// <summary>An annotation already in the source file; Kind is the native annotation subtype.</summary>
    public sealed class PdfComment
    {
        public string Text { get; set; }
        public string Author { get; set; }
        public int Kind { get; set; }
    }

    /// <summary>
    /// A review mark placed in the program. Bounds and points are fractions (0..1) of the displayed
    /// page; ink marks draw through Points.
    /// </summary>
    public sealed class PdfMark
    {
        public PdfMarkKind Kind { get; set; }
        public string Text { get; set; }
        public RectangleF Bounds { get; set; }
        public List<PointF> Points { get; } = new List<PointF>();
    }

    /// <summary>The file is encrypted and the password given (or none) does not open it.</summary>
    public sealed class PdfPasswordException : Exception
    {
        public PdfPasswordException() : base("This PDF is password-protected, and the password given does not open it.") { }
    }
}
