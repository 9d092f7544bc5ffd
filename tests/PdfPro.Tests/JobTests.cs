using System;
using System.IO;
using System.Linq;
using TestSupport;
using Xunit;
using Zalnetra.PdfPro;

namespace PdfPro.Tests
{
    /// <summary>The program's jobs, each through Main and its windows as a user answers them.</summary>
    public class JobTests
    {
        [Fact]
        public void OpensEditsAndSavesANewCopy()
        {
            string folder = Engine.Folder("edit");
            string source = Engine.MakePdf(folder, "plan", 200, 300, 400, 500, 600, 700);
            string other = Engine.MakePdf(folder, "detail", 100, 150);
            string hash = File.ReadAllText(source);
            string target = Path.Combine(folder, "reviewed.pdf");
            var shown = Host.Run(() => Assert.Equal(0, Engine.Main(source)),
                "wait=Page 1 / 3;click=Edit;click=Rotate 90°;click=Move after;pdfProPages=Page 3;click=Delete page;click=Merge file...;wait=Page 2 / 3 |;click=Output;click=Save As...;wait=Saved verified new copy;close",
                "ComboBox[2]=" + other + ";click=Open",
                "ComboBox[2]=" + target + ";click=Save");
            Assert.Equal(hash, File.ReadAllText(source));
            using (IPdfDocument saved = Engine.Reader.Open(target, null))
            {
                Assert.Equal(3, saved.PageCount);
                var pages = Enumerable.Range(0, 3).Select(saved.GetPageInfo).Select(p => p.WidthPoints + "x" + p.HeightPoints + "@" + p.RotationDegrees).ToArray();
                Assert.Equal(new[] { "400x500@0", "300x200@90", "100x150@0" }, pages);
            }
        }
    }
}
