/*
 * Exercises the 3D PDF export from the options window down to the bytes of the written file. The
 * command tests drive ThreeDPdfCommand through Host.Run, answering its windows with FormScript
 * steps, then read the PDF and the options stored with the project. The scene tests run a
 * CustomExporter with ThreeDPdfExportContext and ThreeDPdfSceneStreamWriter over Model and decode
 * the binary scene file with ReadScene. The camera tests fit cameras to a two-vertex box from
 * Bounds, and the last test checks the PDF structure InteractivePdfWriter builds around a model
 * stream and a poster image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;

namespace ThreeDPdf.Tests
{
    public class ThreeDPdfTests
    {
        // 3D view 1 is active. Wall 20 (200 mm, concrete 184 grey) runs 20 ft along X, 10 ft high; window 40 is
        // its type's 2 x 0.2 x 4 ft glass box (70 % transparent) placed at (10, 5, 3); link 50 places the Annex
        // model 30 ft north, with a 20 x 10 ft slab (no material).
        private const string Model = @"{ ""Title"": ""Tower"", ""ActiveViewId"": 1, ""Elements"": [
    { ""$type"": ""View3D"", ""Id"": 1, ""Name"": ""{3D}"", ""ViewType"": ""ThreeD"" },
    { ""$type"": ""Material"", ""Id"": 5, ""Name"": ""Concrete"", ""Color"": { ""Red"": 184, ""Green"": 184, ""Blue"": 184 } },
    { ""$type"": ""Material"", ""Id"": 6, ""Name"": ""Glass"", ""Color"": { ""Red"": 120, ""Green"": 180, ""Blue"": 230 }, ""Transparency"": 70 },
    { ""$type"": ""WallType"", ""Id"": 10, ""Name"": ""Generic - 200mm"", ""Category"": ""OST_Walls"", ""Width"": 0.65616797900262469, ""MaterialIds"": [5] },
    { ""$type"": ""Wall"", ""Id"": 20, ""Name"": ""Generic - 200mm"", ""TypeId"": 10, ""Category"": ""OST_Walls"", ""Height"": 10,
      ""Location"": { ""$type"": ""LocationCurve"", ""Curve"": { ""$type"": ""Line"", ""Points"": [[0, 0, 0], [20, 0, 0]] } } },
    { ""$type"": ""FamilySymbol"", ""Id"": 30, ""Name"": ""Panel"", ""FamilyName"": ""Glazing"", ""Category"": ""OST_Windows"", ""MaterialIds"": [6],
      ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[-1, -0.1, 0], [1, 0.1, 4]] } ] },
    { ""$type"": ""FamilyInstance"", ""Id"": 40, ""Name"": ""Panel"", ""TypeId"": 30, ""Category"": ""OST_Windows"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 5, 3] } },
    { ""$type"": ""RevitLinkInstance"", ""Id"": 50, ""Name"": ""Annex.rvt"", ""Origin"": [0, 30, 0], ""LinkDocument"": { ""Title"": ""Annex"", ""Elements"": [
      { ""$type"": ""Element"", ""Id"": 7, ""Name"": ""Annex slab"", ""Category"": ""OST_Floors"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[0, 0, -1], [20, 10, 0]] } ] } ] } } ] }";

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>
        /// Wraps one command execution for Host.Run. The result starts as Failed so a run that
        /// throws before Execute returns is not taken for success, and the message goes through a
        /// local because an out parameter cannot be captured by the lambda. Steps answer the
        /// windows in the order they open.
        /// </summary>
        private static Result Run(UIApplication ui, out string message, params object[] steps)
        {
            Result result = Result.Failed;
            string text = "";
            Host.Run(() => result = new ThreeDPdfCommand().Execute(new ExternalCommandData(ui), ref text, new ElementSet()), steps);
            message = text;
            return result;
        }

        [Fact]
        public void TheExportWritesThePdfAroundTheConvertedMeshesAndKeepsItsOptionsWithTheProject()
        {
            UIApplication ui = Host.Open(Model);
            // The output path has no extension; the assertions below expect ".pdf" appended to it.
            string path = Path.Combine(Host.Folder, "tower"), shown = null, message;
            // Counts the exporter's temporary work folders before the run, so the check after it
            // shows the export removed the folder it made.
            int workFolders = Directory.GetDirectories(Path.GetTempPath(), "ZENTANOR-3DPDF-*").Length;
            // The action answers the options window: it records the proposed output path, then
            // fills the form and clicks Export; "close" then dismisses the window that follows.
            Assert.Equal(Result.Succeeded, Run(ui, out message, (Action<Form>)(form =>
            {
                shown = FormScript.Find(form, "outputPathTextBox").Text;
                FormScript.Apply(form, "outputPathTextBox=" + path + ";qualityComboBox=Balanced;includeLinksCheckBox=false;openAfterExportCheckBox=false;click=Export");
            }), "close"));

            // The proposal is the project's folder with "<title> - <view name>.pdf", here "Tower -
            // {3D}.pdf".
            Assert.Equal(Path.Combine(Path.GetDirectoryName(Doc(ui).PathName), "Tower - {3D}.pdf"), shown);
            // Closed[1] is the second window to close, the completion message; carriage returns
            // are dropped so the check holds for either line ending. With links off there are two
            // boxes of 12 triangles each, 24 in all.
            Assert.Contains("Export Complete | PDF: " + path + ".pdf\n3D view: {3D}\nMeshes: 2\nTriangles: 24", Host.Closed[1].Replace("\r", ""));
            Assert.Equal(workFolders, Directory.GetDirectories(Path.GetTempPath(), "ZENTANOR-3DPDF-*").Length);
            // The converter's stream in the PDF: the view's two meshes (links off) as OBJ objects, millimetre
            // vertices in the material's colour, triangles numbered across the file.
            string text = Encoding.UTF8.GetString(File.ReadAllBytes(path + ".pdf"));
            // Finds the model stream's dictionary and captures its /Length, so the next line takes
            // exactly that many characters after the "stream" line.
            Match stream = Regex.Match(text, @"/Subtype /ZENTANOR /VA \[[^\]]*\] /DV 8 0 R /Length (\d+) >>\nstream\n");
            string[] obj = text.Substring(stream.Index + stream.Length, int.Parse(stream.Groups[1].Value)).Split('\n');
            // Object names read title | category | type name | element id, one object per element
            // and material, the wall before the window.
            Assert.Equal(new[] { "o Tower | Walls | Generic - 200mm | 20", "o Tower | Windows | Panel | 40" }, obj.Where(l => l.StartsWith("o ")));
            // Collects the vertices after the window's object line, parsing numbers with the
            // invariant culture so a decimal point reads the same on any locale.
            List<double[]> window = obj.SkipWhile(l => l != "o Tower | Windows | Panel | 40").Where(l => l.StartsWith("v ")).Select(l => l.Split(' ').Skip(1).Select(c => double.Parse(c, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).ToList();
            // Traced: the type box spans -1..1, -0.1..0.1 and 0..4 ft; placed at (10, 5, 3) it
            // spans 9..11, 4.9..5.1 and 3..7 ft, and times 304.8 that gives 2743.2..3352.8,
            // 1493.52..1554.48 and 914.4..2133.6 mm.
            Assert.Equal(new[] { 2743.2, 1493.52, 914.4, 3352.8, 1554.48, 2133.6 }, Box(new SceneMesh { Vertices = window }));
            // After x y z each vertex line carries r g b in 0..1, the glass material's 120, 180,
            // 230 divided by 255; rounding to nine places absorbs the text round trip.
            Assert.All(window, v => Assert.Equal(new[] { 120 / 255.0, 180 / 255.0, 230 / 255.0 }.Select(c => Math.Round(c, 9)), v.Skip(3).Select(c => Math.Round(c, 9))));
            // Each box has six faces of four vertices and two triangles: 24 vertices and 12
            // triangles per mesh, 48 and 24 for the file.
            Assert.Equal(new[] { 48, 24 }, new[] { obj.Count(l => l.StartsWith("v ")), obj.Count(l => l.StartsWith("f ")) });
            // Face indices are one-based and run on across objects, so with the wall's 24 vertices
            // first the window's faces must reach 25..48; together the faces must use every index
            // from 1 to 48.
            Assert.Equal(Enumerable.Range(1, 48), obj.Where(l => l.StartsWith("f ")).SelectMany(l => l.Split(' ').Skip(1).Select(int.Parse)).Distinct().OrderBy(i => i));
            ThreeDPdfOptions saved;
            // The chosen options are stored in the project document and are also kept as the
            // session's last options.
            Assert.True(ThreeDPdfProjectSettingsStore.TryLoad(Doc(ui), out saved));
            Assert.Equal(new object[] { path + ".pdf", ThreeDPdfQuality.Balanced, false, false }, new object[] { saved.OutputPath, saved.Quality, saved.IncludeLinkedModels, saved.OpenAfterExport });
            Assert.Equal(saved.OutputPath, ZalnetraSessionSettings.LastThreeDPdfOptions.OutputPath);

            // The next run starts from the project's options; the same choice adds no undo step.
            int steps = Doc(ui).UndoHistory.Count;
            // The second run must open with the stored path, Balanced (index 0 of the quality
            // list) and links off, and then exports with them unchanged.
            Assert.Equal(Result.Succeeded, Run(ui, out message, (Action<Form>)(form =>
            {
                Assert.Equal(new object[] { path + ".pdf", 0, false }, new object[] { FormScript.Find(form, "outputPathTextBox").Text, ((System.Windows.Forms.ComboBox)FormScript.Find(form, "qualityComboBox")).SelectedIndex, ((CheckBox)FormScript.Find(form, "includeLinksCheckBox")).Checked });
                FormScript.Apply(form, "click=Export");
            }), "close"));
            Assert.Equal(steps, Doc(ui).UndoHistory.Count);
        }

        /// <summary>
        /// An empty path and a path in a missing folder each raise a warning with the given title.
        /// It is the first window to close, the options window stays until Cancel, the command
        /// returns Cancelled and nothing is stored in the project.
        /// </summary>
        [Theory]
        [InlineData("", "Output Required")]
        [InlineData("/no/such/folder/tower.pdf", "Folder Not Found")]
        public void AnUnusablePathKeepsTheOptionsOpen(string path, string title)
        {
            UIApplication ui = Host.Open(Model);
            string message;
            Assert.Equal(Result.Cancelled, Run(ui, out message, "outputPathTextBox=" + path + ";click=Export;click=Cancel", "close"));
            Assert.Contains(title, Host.Closed[0]);
            ThreeDPdfOptions saved;
            Assert.False(ThreeDPdfProjectSettingsStore.TryLoad(Doc(ui), out saved));
        }

        [Fact]
        public void OnlyA3DViewIsExported()
        {
            // Inserts plan view 2 before the 3D view and makes it active, so the model still has a
            // 3D view but the active view is a plan.
            UIApplication ui = Host.Open(Model.Replace(@"""ActiveViewId"": 1,", @"""ActiveViewId"": 2,").Replace(@"{ ""$type"": ""View3D""", @"{ ""$type"": ""ViewPlan"", ""Id"": 2, ""Name"": ""Level 1"" }, { ""$type"": ""View3D"""));
            string message;
            // No steps are given: the command must refuse before showing any window, since
            // Host.Run fails on a window left waiting.
            Assert.Equal(Result.Cancelled, Run(ui, out message));
            Assert.Equal("Open a 3D view before exporting an interactive 3D PDF.", message);
        }

        /// <summary>
        /// One mesh as ReadScene decodes it. Color has four components in 0..1, the last being 1
        /// for the opaque concrete and 0.3 for the 70 % transparent glass; each triangle holds
        /// three indices into Vertices.
        /// </summary>
        private sealed class SceneMesh
        {
            public string Name;
            public double[] Color;
            public List<double[]> Vertices = new List<double[]>();
            public List<uint[]> Triangles = new List<uint[]>();
        }

        /// <summary>Reads a scene file: signature, mesh count, then each mesh's name, colour, vertices and triangles.</summary>
        private static List<SceneMesh> ReadScene(string path)
        {
            // Layout: a 12-byte ASCII signature and a uint mesh count; per mesh a uint byte length
            // and the UTF-8 name, four colour doubles, uint vertex and triangle counts, then
            // vertices as three doubles and triangles as three uints, little-endian as
            // BinaryReader reads them.
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path), Encoding.UTF8))
            {
                Assert.Equal("BRIVOTO3D001", Encoding.ASCII.GetString(reader.ReadBytes(12)));
                List<SceneMesh> meshes = new List<SceneMesh>();
                // count is read once in the initializer before the loop starts, so the loop runs
                // exactly that many times.
                for (uint count = reader.ReadUInt32(), i = 0; i < count; i++)
                {
                    SceneMesh mesh = new SceneMesh { Name = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32())) };
                    mesh.Color = new[] { reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble() };
                    uint vertices = reader.ReadUInt32(), triangles = reader.ReadUInt32();
                    for (int v = 0; v < vertices; v++) mesh.Vertices.Add(new[] { reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble() });
                    for (int t = 0; t < triangles; t++) mesh.Triangles.Add(new[] { reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32() });
                    meshes.Add(mesh);
                }
                // The reader must stop exactly at the file's end: trailing bytes fail here, and a
                // count too large fails in a read.
                Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
                return meshes;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheViewsElementsAreWrittenAsMillimetreMeshesPerElementAndMaterial(bool links)
        {
            // Writes the scene through the export context directly, without the command or its
            // windows, for both settings of IncludeLinkedModels.
            Document doc = Doc(Host.Open(Model));
            string path = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".scene");
            ThreeDPdfExportContext context;
            using (ThreeDPdfSceneStreamWriter writer = new ThreeDPdfSceneStreamWriter(path))
            {
                context = new ThreeDPdfExportContext(doc, new ThreeDPdfOptions { IncludeLinkedModels = links }, writer);
                // Exports the active 3D view; the context passes each element's geometry to the
                // writer.
                using (CustomExporter exporter = new CustomExporter(doc, context)) exporter.Export((View3D)doc.ActiveView);
            }

            List<SceneMesh> meshes = ReadScene(path);
            // The link's slab is a third mesh only when links are included, and carries the link's
            // title, not the host's.
            Assert.Equal(new[] { "Tower | Walls | Generic - 200mm | 20", "Tower | Windows | Panel | 40", "Annex | Floors | Annex slab | 7" }.Take(links ? 3 : 2), meshes.Select(m => m.Name));
            // Colour is the material's channels over 255 with alpha last: 1 for concrete, 0.3 for
            // glass at 70 % transparency.
            Assert.Equal(new[] { 184 / 255.0, 184 / 255.0, 184 / 255.0, 1 }, meshes[0].Color);
            Assert.Equal(new[] { 120 / 255.0, 180 / 255.0, 230 / 255.0, 0.3 }.Select(c => Math.Round(c, 9)), meshes[1].Color.Select(c => Math.Round(c, 9)));
            // Six faces of two triangles each, merged into one mesh per element and material.
            Assert.Equal(new[] { 24, 24 }, meshes.Take(2).Select(m => m.Vertices.Count));
            Assert.Equal(new[] { 12, 12 }, meshes.Take(2).Select(m => m.Triangles.Count));
            // Every triangle index must fall inside its own mesh's vertex list, so here indices
            // are per mesh, unlike the file-wide numbering in the PDF's stream.
            Assert.All(meshes.SelectMany(m => m.Triangles.SelectMany(t => t).Select(i => new { i, m })), x => Assert.True(x.i < x.m.Vertices.Count));
            // The window's type box placed at its location; the link's slab 30 ft north.
            Assert.Equal(new[] { 2743.2, 1493.52, 914.4, 3352.8, 1554.48, 2133.6 }, Box(meshes[1]));
            // The slab box 0..20, 0..10, -1..0 ft moved 30 ft north spans 0..20, 30..40 and -1..0
            // ft, that is 0..6096, 9144..12192 and -304.8..0 mm.
            if (links) Assert.Equal(new[] { 0, 9144, -304.8, 6096, 12192, 0 }, Box(meshes[2]));
            // Twelve triangles per box: 24 for the wall and window, 36 with the slab.
            Assert.Equal(links ? 36 : 24, context.TriangleCount);
            // The context also keeps a scene of a single mesh; its vertices must span the same
            // overall box as all the written meshes together.
            Assert.Equal(Box(new SceneMesh { Vertices = meshes.SelectMany(m => m.Vertices).ToList() }), Box(new SceneMesh { Vertices = context.Scene.Meshes.Single().Vertices.Select(v => new[] { v.X, v.Y, v.Z }).ToList() }));
        }

        /// <summary>
        /// Returns min x, y, z then max x, y, z over the vertices, rounded to six places so values
        /// made from feet-to-millimetre products compare exactly.
        /// </summary>
        private static double[] Box(SceneMesh mesh)
            => Enumerable.Range(0, 6).Select(i => Math.Round(i < 3 ? mesh.Vertices.Min(v => v[i]) : mesh.Vertices.Max(v => v[i - 3]), 6)).ToArray();

        /// <summary>
        /// A scene whose only mesh has two vertices, the origin and (x, y, z), which gives the
        /// camera code a box from the origin to that corner.
        /// </summary>
        private static ThreeDPdfScene Bounds(double x, double y, double z)
        {
            ThreeDPdfScene scene = new ThreeDPdfScene();
            ThreeDPdfMesh mesh = new ThreeDPdfMesh("bounds", 1, 1, 1, 1);
            mesh.Vertices.Add(new ThreeDPdfVertex(0, 0, 0));
            mesh.Vertices.Add(new ThreeDPdfVertex(x, y, z));
            scene.Meshes.Add(mesh);
            return scene;
        }

        private static XYZ Right(ThreeDPdfCamera c) => new XYZ(c.RightX, c.RightY, c.RightZ);
        private static XYZ Up(ThreeDPdfCamera c) => new XYZ(c.UpX, c.UpY, c.UpZ);
        private static XYZ Forward(ThreeDPdfCamera c) => new XYZ(c.ForwardX, c.ForwardY, c.ForwardZ);

        [Theory]
        [InlineData("Isometric", 1, 1, -1)]
        [InlineData("Top", 0, 0, -1)]
        [InlineData("Front", 0, 1, 0)]
        [InlineData("Right", -1, 0, 0)]
        [InlineData("Left", 1, 0, 0)]
        [InlineData("Back", 0, -1, 0)]
        [InlineData("Bottom", 0, 0, 1)]
        public void EachNamedViewLooksAtTheWholeModelFromItsSideAndFitsTheViewport(string name, double x, double y, double z)
        {
            // The box is 4000 by 2000 by 1000 with its centre at (2000, 1000, 500).
            ThreeDPdfScene bounds = Bounds(4000, 2000, 1000);
            IList<ThreeDPdfNamedView> views = ThreeDPdfCommand.NavigationViews(bounds);
            Assert.Equal(new[] { "Isometric", "Top", "Front", "Right", "Left", "Back", "Bottom" }, views.Select(v => v.Name));
            ThreeDPdfCamera camera = views.Single(v => v.Name == name).Camera;
            XYZ right = Right(camera), up = Up(camera), forward = Forward(camera), center = new XYZ(2000, 1000, 500);
            // Forward is the side's viewing direction: Top looks down -Z, Front along +Y, Right
            // along -X, Isometric along (1, 1, -1) normalised.
            Assert.True(forward.IsAlmostEqualTo(new XYZ(x, y, z).Normalize()));
            // Up keeps a non-negative Z except for Top and Bottom, where forward is vertical and
            // up, being perpendicular to it, lies flat.
            Assert.True(up.Z >= 0 || name == "Top" || name == "Bottom");
            // The three axes must be unit length and mutually perpendicular, to nine places.
            Assert.Equal(new[] { 1.0, 1, 1, 0, 0, 0 }, new[] { right.GetLength(), up.GetLength(), forward.GetLength(), right.DotProduct(up), up.DotProduct(forward), forward.DotProduct(right) }.Select(v => Math.Round(v, 9)));
            // The eye is on the far side of the centre from where it looks, at the orbit distance.
            XYZ eye = new XYZ(camera.EyeX, camera.EyeY, camera.EyeZ);
            // Moving from the eye along forward by OrbitDistance must land on the box centre.
            Assert.True((eye + forward * camera.OrbitDistance).IsAlmostEqualTo(center));
            Assert.False(camera.IsPerspective);
            // Orthographic: the box seen from this side, at the scale, fills the viewport with a margin on one axis.
            XYZ[] corners = { XYZ.Zero, new XYZ(4000, 0, 0), new XYZ(0, 2000, 0), new XYZ(0, 0, 1000), new XYZ(4000, 2000, 0), new XYZ(4000, 0, 1000), new XYZ(0, 2000, 1000), new XYZ(4000, 2000, 1000) };
            // The largest distance of a corner from the centre along right, doubled and times
            // ProjectionValue, is the box's width in the viewport; the next line does the same
            // along up.
            double width = 2 * corners.Max(p => Math.Abs((p - center).DotProduct(right))) * camera.ProjectionValue;
            double height = 2 * corners.Max(p => Math.Abs((p - center).DotProduct(up))) * camera.ProjectionValue;
            // Both must fit inside the viewport divided by 1.15, and at least one must equal that
            // limit, so the scale is set by the tighter axis.
            Assert.True(width <= InteractivePdfWriter.ViewportWidth / 1.15 + 1e-6 && height <= InteractivePdfWriter.ViewportHeight / 1.15 + 1e-6);
            Assert.True(Math.Abs(width - InteractivePdfWriter.ViewportWidth / 1.15) < 1e-6 || Math.Abs(height - InteractivePdfWriter.ViewportHeight / 1.15) < 1e-6);
        }

        [Fact]
        public void APerspectiveHomeKeepsTheViewsDirectionAndSeesTheWholeModel()
        {
            // FitCamera takes the scene, a viewing direction, an up vector and whether to use
            // perspective. Up (1, 1, 2) is already perpendicular to (1, 1, -1), since 1 + 1 - 2 =
            // 0, so it comes back only normalised.
            ThreeDPdfCamera camera = ThreeDPdfCommand.FitCamera(Bounds(4000, 2000, 1000), new XYZ(1, 1, -1), new XYZ(1, 1, 2), true);
            XYZ forward = Forward(camera), eye = new XYZ(camera.EyeX, camera.EyeY, camera.EyeZ), center = new XYZ(2000, 1000, 500);
            Assert.True(forward.IsAlmostEqualTo(new XYZ(1, 1, -1).Normalize()));
            Assert.True(Up(camera).IsAlmostEqualTo(new XYZ(1, 1, 2).Normalize()));
            Assert.True(camera.IsPerspective);
            // For a perspective camera ProjectionValue holds the field of view in degrees; for an
            // orthographic one it holds the scale.
            Assert.Equal(30, camera.ProjectionValue);
            // The model's bounding sphere lies inside the field of view.
            double radius = new XYZ(4000, 2000, 1000).GetLength() / 2;
            // Worked: the diagonal is √21,000,000 ≈ 4582.6, so the radius is about 2291.3; a
            // half-angle under 15° needs the eye more than about 2291.3 / sin 15° ≈ 8853 from the
            // centre.
            Assert.True(Math.Asin(radius / (center - eye).GetLength()) * 180 / Math.PI < camera.ProjectionValue / 2);
            // The dictionary names the projection subtype and carries the field of view, or for
            // orthographic the scale; it is built from the camera's fields at the call, so
            // changing them gives the second form.
            Assert.Equal("/P << /Subtype /P /CS /ANF /FOV 30 /PS /W >> ", InteractivePdfWriter.ProjectionDictionary(camera));
            camera.IsPerspective = false;
            camera.ProjectionValue = 0.25;
            Assert.Equal("/P << /Subtype /O /CS /ANF /OS 0.25 /OB /Absolute >> ", InteractivePdfWriter.ProjectionDictionary(camera));
        }

        [Fact]
        public void ThePdfHoldsTheModelItsViewsAndTheButtonsThatGoToThem()
        {
            // Each run of this test gets its own folder under the run's temporary root.
            string folder = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string model = Path.Combine(folder, "model.zentanor"), poster = Path.Combine(folder, "poster.jpg"), pdf = Path.Combine(folder, "out.pdf");
            // The model stream is bytes 0..299, the byte cast wrapping past 255; the PDF must
            // carry them unchanged.
            byte[] stream = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(model, stream);
            using (Bitmap image = new Bitmap(160, 90)) image.Save(poster, ImageFormat.Jpeg);
            ThreeDPdfScene bounds = Bounds(4000, 2000, 1000);
            List<ThreeDPdfNamedView> views = ThreeDPdfCommand.NavigationViews(bounds).ToList();
            // A second Top (in other case), a second Home, a blank name and an empty entry are dropped.
            views.AddRange(new[] { new ThreeDPdfNamedView("top", views[0].Camera), new ThreeDPdfNamedView("HOME", views[0].Camera), new ThreeDPdfNamedView(" ", views[0].Camera), null });
            // Home is passed apart from the named views and must come first; the duplicate "top",
            // the second "HOME", the blank name and the null entry must be dropped.
            InteractivePdfWriter.Write(pdf, model, poster, "Tower (A) - {3D}", ThreeDPdfCommand.FitCamera(bounds, new XYZ(1, 1, -1), XYZ.BasisZ, true), views);

            byte[] bytes = File.ReadAllBytes(pdf);
            // ISO-8859-1 maps each byte to one character, so string offsets equal byte offsets;
            // the xref checks and the stream position below rely on that.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(bytes);
            Assert.StartsWith("%PDF-1.7\n", text);
            // Every xref entry points at its object; startxref at the table.
            int start = int.Parse(Regex.Match(text, @"startxref\n(\d+)\n%%EOF\n$").Groups[1].Value);
            // 28 entries: the free object 0 plus objects 1 to 27.
            Assert.StartsWith("xref\n0 28\n", text.Substring(start));
            MatchCollection entries = Regex.Matches(text.Substring(start), @"(\d{10}) 00000 n \n");
            Assert.Equal(27, entries.Count);
            // Entry i, counted from zero, must point at the start of object i + 1.
            for (int i = 0; i < entries.Count; i++) Assert.StartsWith((i + 1) + " 0 obj\n", text.Substring(int.Parse(entries[i].Groups[1].Value)));
            Assert.Contains("trailer\n<< /Size 28 /Root 1 0 R /Info 19 0 R >>", text);

            // The 3D annotation shows the model stream, Home first; the stream is the model's bytes as they are.
            Assert.Contains("/Subtype /3D /F 4 /Rect [28 28 770 567] /Contents (Tower \\(A\\) - {3D}) /3DD 7 0 R /3DV 8 0 R", text);
            // Object 7 is the 3D stream; /VA lists its views and /DV names the default view,
            // object 8.
            Match model3D = Regex.Match(text, @"7 0 obj\n<< /Type /3D /Subtype /ZENTANOR /VA \[([^\]]*)\] /DV 8 0 R /Length (\d+) >>\nstream\n");
            // Eight views at objects 8 to 15: Home and the seven named views.
            Assert.Equal("8 0 R 9 0 R 10 0 R 11 0 R 12 0 R 13 0 R 14 0 R 15 0 R", model3D.Groups[1].Value);
            Assert.Equal("300", model3D.Groups[2].Value);
            // The raw bytes after the "stream" line must be the model file's 300 bytes as they
            // are.
            Assert.Equal(stream, bytes.Skip(model3D.Index + model3D.Length).Take(300));
            // /XN is each view's name, read in the order the views are written.
            string[] names = Regex.Matches(text, @"/Type /3DView /XN \(([^)]*)\)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(new[] { "Home", "Isometric", "Top", "Front", "Right", "Left", "Back", "Bottom" }, names);
            Assert.Contains("/Subtype /Image /Width 160 /Height 90 ", text);

            // Eight buttons, each over its label, each going to a view of the model.
            MatchCollection links = Regex.Matches(text, @"/Subtype /Link /P 3 0 R /F 4 /Rect \[785 ([\d.]+) 835 ([\d.]+)\] .*?/S /GoTo3DView /TA 6 0 R /V \(([^)]*)\)");
            Assert.Equal(names, links.Cast<Match>().Select(m => m.Groups[3].Value));
            string[] labels = { "HOME", "ISO", "TOP", "FRONT", "RIGHT", "LEFT", "BACK", "BOTTOM" };
            for (int i = 0; i < 8; i++)
            {
                // Buttons stack downward 31 points apart, each 24 tall: Home spans 547..571,
                // Bottom (i = 7) spans 330..354.
                Assert.Equal(new[] { 547 - 31 * i, 571 - 31 * i }, new[] { int.Parse(links[i].Groups[1].Value), int.Parse(links[i].Groups[2].Value) });
                // Each label is drawn in font F2 at 6.2 points, 9.9 above its button's bottom, for
                // HOME at 556.9; the invariant culture keeps the decimal point that the file uses.
                Assert.Matches(@"BT /F2 6\.2 Tf [\d. ]+rg [\d.]+ " + (547 - 31 * i + 9.9).ToString(System.Globalization.CultureInfo.InvariantCulture) + @" Td \(" + labels[i] + @"\) Tj ET", text);
            }
        }
    }
}
