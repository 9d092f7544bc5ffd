using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using Zalnetra.PdfPro;

namespace PdfPro.Tests
{
    /// <summary>The rules the jobs rest on: page ranges, the edit session, worker requests, raster sizing.</summary>
    public class RuleTests
    {
        [Theory]
        [InlineData("1,3-5", 5, new[] { 0, 2, 3, 4 })]
        [InlineData(" 2 , 1-2 ", 3, new[] { 1, 0 })]
        public void PageRangesAreReadInOrderOnce(string text, int pages, int[] expected)
        {
            Assert.Equal(expected, PdfPageRanges.Parse(text, pages));
        }

        [Theory]
        [InlineData("")]
        [InlineData("0")]
        [InlineData("4")]
        [InlineData("3-1")]
        [InlineData("1-")]
        [InlineData("1-2-3")]
        [InlineData("two")]
        public void BadPageRangesAreRefused(string text)
        {
            Assert.Throws<FormatException>(() => PdfPageRanges.Parse(text, 3));
        }

        [Fact]
        public void EditSessionKeepsOrderTurnsAndUndoesMarks()
        {
            string folder = Engine.Folder("session");
            using (var session = new PdfEditSession(Engine.Reader.Open(Engine.MakePdf(folder, "a", 100, 100, 200, 200), null)))
            {
                session.Append(Engine.Reader.Open(Engine.MakePdf(folder, "b", 300, 300), null));
                session.Move(2, 0);
                session.Rotate(0, -1);
                session.AddMark(1, new PdfMark { Kind = PdfMarkKind.Comment, Text = "first" });
                session.AddMark(1, new PdfMark { Kind = PdfMarkKind.Stamp, Text = "second" });
                session.UndoLastMark(1);
                Assert.Equal(new[] { "b0/3", "a0/0", "a1/0" }, session.Pages.Select(p => Path.GetFileNameWithoutExtension(p.Source.SourcePath) + p.SourcePage + "/" + p.AdditionalQuarterTurns));
                Assert.Equal("first", session.Pages[1].Marks.Single().Text);
                Assert.True(session.IsDirty);
                session.UndoLastMark(1);
                Assert.Throws<InvalidOperationException>(() => session.UndoLastMark(1));
                session.Delete(0); session.Delete(0);
                Assert.Throws<InvalidOperationException>(() => session.Delete(0));
                session.MarkSaved();
                Assert.False(session.IsDirty);
            }
        }

        [Theory]
        [InlineData("outside", "sheet.png", 595.0)]
        [InlineData("existing", "sheet.png", 595.0)]
        [InlineData("result.pdf", "missing.png", 595.0)]
        [InlineData("result.pdf", "sheet.jpg", 595.0)]
        [InlineData("result.pdf", "sheet.png", 0.0)]
        [InlineData("result.pdf", "sheet.png", 14401.0)]
        public void RasterRequestsOutsideTheirJobAreRefused(string output, string image, double width)
        {
            string job = Engine.Folder("job");
            foreach (string name in new[] { "sheet.png", "sheet.jpg", "existing.pdf" }) File.WriteAllText(Path.Combine(job, name), "x");
            string outputPath = output == "outside" ? Path.Combine(Path.GetDirectoryName(job), "result.pdf") : Path.Combine(job, output == "existing" ? "existing.pdf" : output);
            var request = new PdfRasterRequest { OutputPath = outputPath };
            request.Pages.Add(new PdfRasterPage { ImagePath = Path.Combine(job, image), WidthPoints = width, HeightPoints = 842 });
            Assert.ThrowsAny<SystemException>(() => request.Validate(job));
            request.Pages[0] = new PdfRasterPage { ImagePath = Path.Combine(job, "sheet.png"), WidthPoints = 595, HeightPoints = 842 };
            request.OutputPath = Path.Combine(job, "result.pdf");
            request.Validate(job);
        }

        [Fact]
        public void RasterSizingKeepsTheWholeSheetWithinTheBudget()
        {
            // A1 landscape (2384 x 1684 pt) at 600 DPI is 19866 x 14033 px; a 100 megapixel budget
            // shrinks both edges alike.
            Assert.Equal(19866, PdfRasterSizing.LongEdgePixels(2383.94, 1683.78, 600, 400000000));
            int edge = PdfRasterSizing.LongEdgePixels(2383.94, 1683.78, 600, 100000000);
            Assert.InRange(edge * (edge * 1683.78 / 2383.94), 99000000, 100000000);
            Assert.Equal(50000000, PdfRasterSizing.BudgetForMemory(16000000000, 50000000));
            Assert.Equal(500000000, PdfRasterSizing.BudgetForMemory(16000000000, 0));
            Assert.Throws<InsufficientMemoryException>(() => PdfRasterSizing.BudgetForMemory(20000000, 0));
            PdfRasterSizing.ValidateAspect(1190, 841, 1190.55, 841.89);
            Assert.Throws<InvalidDataException>(() => PdfRasterSizing.ValidateAspect(1190, 900, 1190.55, 841.89));
            Assert.Throws<InvalidDataException>(() => PdfRasterSizing.ValidateAspect(841, 1190, 1190.55, 841.89));
        }
    }
}
