/*
 * Runs the PDF program's Main in-process through Engine.Main and answers its windows with
 * FormScript steps passed to Host.Run; the later step strings answer the dialogs it opens.
 * Afterwards the tests check the files written or the texts of the closed windows. Each source PDF
 * is made by Engine.MakePdf in a new folder. The raster and launch tests instead write request
 * files, and the launch test expects its request to be deleted after it is read. Steps applies a
 * script to the main window. CloseWhenAlone waits until the main window is the only one open and
 * shows a given text, then closes it from Main's own loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using RevitHost;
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
            // The three pages are 200x300, 400x500 and 600x700 points.
            string source = Engine.MakePdf(folder, "plan", 200, 300, 400, 500, 600, 700);
            string other = Engine.MakePdf(folder, "detail", 100, 150);
            // The source is read as text so the test can later show it was not changed.
            string hash = File.ReadAllText(source);
            string target = Path.Combine(folder, "reviewed.pdf");
            // Page 1 is rotated and moved after page 2, the 600x700 page is deleted, and the
            // detail file is merged at the end. The next two strings answer the open and save
            // dialogs.
            var shown = Host.Run(() => Assert.Equal(0, Engine.Main(source)),
                Steps("wait=Page 1 / 3;click=Edit;click=Rotate 90°;click=Move after;pdfProPages=Page 3;click=Delete page;click=Merge file...;wait=Page 2 / 3 |;click=Output;click=Save As...;wait=Saved verified new copy;close"),
                "ComboBox[2]=" + other + ";click=Open",
                "ComboBox[2]=" + target + ";click=Save");
            // The source is unchanged, because saving wrote a new copy.
            Assert.Equal(hash, File.ReadAllText(source));
            using (IPdfDocument saved = Engine.Reader.Open(target, null))
            {
                Assert.Equal(3, saved.PageCount);
                var pages = Enumerable.Range(0, 3).Select(saved.GetPageInfo).Select(p => p.WidthPoints + "x" + p.HeightPoints + "@" + p.RotationDegrees).ToArray();
                // The rotated page reports its sides swapped, 300x200 at 90°.
                Assert.Equal(new[] { "400x500@0", "300x200@90", "100x150@0" }, pages);
            }
        }
    
        [Fact]
        public void RasterModeTurnsSheetImagesIntoPages()
        {
            string job = Path.Combine(PdfRasterProcessContract.JobsRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            try
            {
                var request = new PdfRasterRequest { OutputPath = Path.Combine(job, "result.pdf") };
                // Each image's size in points is set in the request, separately from its pixel
                // size.
                request.Pages.Add(new PdfRasterPage { ImagePath = Png(job, "0001", 1190, 841), WidthPoints = 1190.55, HeightPoints = 841.89 });
                request.Pages.Add(new PdfRasterPage { ImagePath = Png(job, "0002", 595, 842), WidthPoints = 595.28, HeightPoints = 841.89 });
                string requestPath = Path.Combine(job, "request.json");
                // The request is serialized to JSON with the same contract type the raster mode
                // reads.
                using (var stream = File.Create(requestPath)) new DataContractJsonSerializer(typeof(PdfRasterRequest)).WriteObject(stream, request);
                Assert.Equal(0, Engine.Main("--internal-raster-v1", requestPath));
                // The raster mode writes error.txt only on failure, so a missing file means the
                // job succeeded.
                Assert.False(File.Exists(Path.Combine(job, "error.txt")));
                using (IPdfDocument result = Engine.Reader.Open(request.OutputPath, null))
                using (Bitmap page = result.Render(1, 200, 0))
                {
                    // Page widths come from the request's points, not from the images' pixel
                    // counts.
                    Assert.Equal(new[] { 1190.55, 595.28 }, new[] { 0, 1 }.Select(i => Math.Round(result.GetPageInfo(i).WidthPoints, 2)));
                    Color middle = page.GetPixel(page.Width / 2, page.Height / 2);
                    // The sheets are filled with 220,30,30, so the rendered centre pixel must be
                    // strongly red.
                    Assert.True(middle.R > 200 && middle.G < 60 && middle.B < 60, middle.ToString());
                }
            }
            finally { Directory.Delete(job, true); }
        }

        [Fact]
        public void LaunchModeOpensTheRequestedFiles()
        {
            string folder = Engine.Folder("launch");
            string[] files = { Engine.MakePdf(folder, "first", 300, 300), Engine.MakePdf(folder, "second", 300, 400, 400, 300) };
            string root = Path.Combine(Path.GetTempPath(), "ZALNETRA", "BRIVOTO PDF Pro", "launch");
            Directory.CreateDirectory(root);
            string requestPath = Path.Combine(root, Guid.NewGuid().ToString("N") + ".json");
            // The request asks for both files to open, the second with two pages.
            PdfProLaunchContract.Write(requestPath, new PdfProLaunchRequest { Purpose = "preview", HostTheme = "dark", Files = files.ToList() });
            var tabs = new List<string>();
            Host.Run(() => Assert.Equal(0, Engine.Main("--launch-v1", requestPath)), (Action<Form>)(form =>
            {
                // Both tabs may not exist when the window first appears, so a 50 ms timer checks
                // until two are open.
                var poll = new Timer { Interval = 50 };
                poll.Tick += delegate
                {
                    TabControl documents = ((PdfProForm)form).Documents;
                    if (documents.TabCount < 2) return;
                    poll.Dispose();
                    // Sorting the tab titles makes the result independent of the order the files
                    // open in.
                    tabs.AddRange(documents.TabPages.Cast<TabPage>().Select(t => t.Text).OrderBy(t => t));
                    form.Close();
                };
                poll.Start();
            }));
            Assert.Equal(new[] { "first.pdf", "second.pdf" }, tabs);
            // The program removes the launch request after reading it.
            Assert.False(File.Exists(requestPath));
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            string folder = Engine.Folder("password");
            string path = Path.Combine(folder, "locked.pdf");
            using (var document = new PdfSharp.Pdf.PdfDocument())
            {
                document.AddPage();
                // A user password is set, so opening the file asks for one.
                document.SecuritySettings.UserPassword = "secret";
                document.SecuritySettings.OwnerPassword = "owner";
                document.Save(path);
            }
            // The password dialog is answered with a wrong value, and the last "close" dismisses
            // the error that follows.
            Host.Run(() => Engine.Main(path), CloseWhenAlone("does not open it"), "inputValue=wrong;click=OK", "close");
            // Closed[1] is the second window closed, the error message.
            Assert.Contains("Operation not completed | This PDF is password-protected, and the password given does not open it.", Host.Closed[1]);
        }

        [Fact]
        public void ABadPageRangeIsRefused()
        {
            string source = Engine.MakePdf(Engine.Folder("range"), "plan", 200, 300, 400, 500, 600, 700);
            // 2-9 goes past the last of the 3 pages, so Extract is refused.
            Host.Run(() => Engine.Main(source), Steps("wait=Page 1 / 3 |;click=Output;click=Extract...;close"), "inputValue=2-9;click=OK", "close");
            Assert.Contains("Operation not completed | Enter page numbers or ranges from 1 to 3, for example 1,3-5.", Host.Closed[1]);
        }

        [Fact]
        public void CtrlSWhileASaveRunsStartsNoSecondSave()
        {
            string folder = Engine.Folder("busy");
            string source = Engine.MakePdf(folder, "plan", 200, 300);
            string target = Path.Combine(folder, "reviewed.pdf");
            // PDFium's lock is held while the save starts, so its write is still running when Ctrl+S comes.
            var held = new System.Threading.ManualResetEventSlim();
            var release = new System.Threading.ManualResetEventSlim();
            // A background thread takes PDFium's gate and holds it until release is set, so the
            // save started below cannot finish yet.
            var engine = new System.Threading.Thread(() => { lock (PdfiumNative.Gate) { held.Set(); release.Wait(); } }) { IsBackground = true };
            Host.Run(() => Assert.Equal(0, Engine.Main(source)), (Action<Form>)(form =>
            {
                Host.Until(form, "Page 1 / 1 |", 30);
                engine.Start();
                // Waiting for held makes sure the gate is taken before the save starts.
                held.Wait();
                // Ctrl+S is pressed while the Save As write is blocked on the gate.
                FormScript.Apply(form, "click=Output;click=Save As...;key=Control, S");
                release.Set();
                // Once the gate is released, the first save finishes and shows its confirmation.
                FormScript.Apply(form, "wait=Saved verified new copy;close");
            }), "ComboBox[2]=" + target + ";click=Save");
            Assert.True(File.Exists(target));
        }

        /// <summary>Answers the program's window with the steps.</summary>
        private static Action<Form> Steps(string steps) => form =>
        {
            FormScript.Apply(form, steps);
        };

        /// <summary>
        /// Closes the program's window once its own dialogs are closed and its status shows the text. A closed
        /// dialog's loop can still run this tick before its ShowDialog returns; closing there would end that
        /// loop instead of Main's, so the window closes from Main's own loop only, as a user's click would.
        /// </summary>
        private static Action<Form> CloseWhenAlone(string text) => form =>
        {
            var poll = new Timer { Interval = 50 };
            poll.Tick += delegate
            {
                // Open forms other than the main window mean a dialog is still up, and the text
                // check waits for the status.
                if (Application.OpenForms.Count != 1 || !FormScript.Describe(form).Contains(text)) return;
                // More than one RunLoop frame on the stack means this tick is running in a nested
                // dialog loop.
                if (new System.Diagnostics.StackTrace().GetFrames().Count(f => f.GetMethod().Name == "RunLoop") > 1) return;
                poll.Dispose();
                form.Close();
            };
            poll.Start();
        };

        private static string Png(string job, string name, int width, int height)
        {
            string folder = Path.Combine(job, name);
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "sheet.png");
            using (var image = new Bitmap(width, height))
            {
                // The solid 220,30,30 fill is what the raster test's red-pixel check relies on.
                using (Graphics graphics = Graphics.FromImage(image)) graphics.Clear(Color.FromArgb(220, 30, 30));
                image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }
    }
}
