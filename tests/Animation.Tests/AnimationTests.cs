/*
 * Each test here drives the animation command from start to finish in the test host. It opens the
 * JSON model below with Host.Open, runs the command modelessly through Run, and answers its window
 * with FormScript step strings: wait for a button, move or hide an element, set the time, click,
 * close. Once the window has closed, Status reads its last status line back from Host.Closed, and
 * the tests check the document, saved scene files and written frames directly. Most tests replay
 * Record, so its keyframes at 0, 2 and 4 s underlie the expected values elsewhere. Pixel checks
 * use 10 px a foot, with px x = (x + 4) * 10 and px y = (13 - z) * 10 inside the crop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using TestSupport;
using Xunit;
using View = Autodesk.Revit.DB.View;
using Zalnetra.JalveLio.Animation;

namespace Animation.Tests
{
    public class AnimationTests
    {
        // A front 3D view cropped to x -4..28, z -3..13 (10 px a foot at 320 px); crates 20 and 21
        // (2 ft boxes of type 10) at x 0 and 8, a wall 30 at x 16..24.
        private const string Model = @"{ ""Title"": ""Animation"", ""ActiveViewId"": 1, ""Elements"": [
    { ""$type"": ""View3D"", ""Id"": 1, ""Name"": ""{3D} Front"", ""ViewType"": ""ThreeD"", ""DisplayStyle"": ""Shading"", ""RightDirection"": [1, 0, 0], ""UpDirection"": [0, 0, 1],
      ""Orientation"": { ""EyePosition"": [12, -60, 5], ""UpDirection"": [0, 0, 1], ""ForwardDirection"": [0, 1, 0] },
      ""CropBoxActive"": true, ""CropBox"": { ""Min"": [-4, -3, -100], ""Max"": [28, 13, 100] } },
    { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""2 x 2 x 2"", ""FamilyName"": ""Crate"", ""Category"": ""OST_GenericModel"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[-1, -1, 0], [1, 1, 2]] } ] },
    { ""$type"": ""FamilyInstance"", ""Id"": 20, ""Name"": ""Crate"", ""Category"": ""OST_GenericModel"", ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 21, ""Name"": ""Crate"", ""Category"": ""OST_GenericModel"", ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [8, 0, 0] } },
    { ""$type"": ""Element"", ""Id"": 30, ""Name"": ""Basic Wall"", ""Category"": ""OST_Walls"", ""Geometry"": [ { ""$type"": ""Solid"", ""Box"": [[16, -0.5, 0], [24, 0.5, 10]] } ] } ] }";

        // The baseline, crate 20 lifted 6 ft by 2 s, crate 21 hidden by 4 s (fading from 2 s).
        private const string Record = "duration=4;fps=2;width=320;wait=Add Keyframe;move=20:0,0,6;time=2;click=Add Keyframe;wait=Add Keyframe;hide=21;time=4;click=Add Keyframe;wait=Add Keyframe";

        /// <summary>
        /// Scene files and the MP4 path go here, and
        /// ExportRendersTheFramesAndStopsAtTheMissingWindowsEncoder looks here for leftover
        /// temporary files.
        /// </summary>
        private static readonly string Folder = Path.Combine(Host.Folder, "animation");

        /// <summary>
        /// CreateDirectory does nothing when the folder exists, so every test instance can call it
        /// safely.
        /// </summary>
        public AnimationTests() { Directory.CreateDirectory(Folder); }

        /// <summary>Runs the command as wrapper 062 does; Revit idles until the window closes.</summary>
        private static void Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => { string message = ""; Assert.Equal(Result.Succeeded, new AnimationCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())); }, steps);

        /// <summary>
        /// Host.Closed holds the closed windows' texts with parts split by '|'. The last part of
        /// the last window is taken as its status line.
        /// </summary>
        private static string Status => Host.Closed.Last().Split('|').Last().Trim();

        [Fact]
        public void KeyframesAreCapturedFromModelChanges()
        {
            // These are filled inside the form callback because the window and its controls are
            // gone once Run returns.
            string[] keys = null, rows = null;
            Run(Host.Open(Model), (Action<Form>)(form =>
            {
                FormScript.Apply(form, Record);
                // The ListBox items are read as shown, for example "2 s".
                keys = ((ListBox)FormScript.Find(form, "keyframes")).Items.Cast<object>().Select(k => k.ToString()).ToArray();
                // The first cell of each row in the affected grid is the element label, for
                // example "Crate [21]".
                rows = ((DataGridView)FormScript.Find(form, "affected")).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
                // A fourth Add Keyframe at 4 s with nothing changed since the last key must be
                // turned down. That sets the status checked below.
                FormScript.Apply(form, "click=Add Keyframe;wait=Add Keyframe;close");
            }));

            // One key for each recorded time in Record: the baseline at 0 s, then 2 s and 4 s.
            Assert.Equal(new[] { "0 s", "2 s", "4 s" }, keys);
            // The affected grid lists only what the latest key changed. At 4 s that is crate 21,
            // which was hidden; crate 20 last moved at 2 s.
            Assert.Equal(new[] { "Crate [21]" }, rows);
            Assert.Equal("No keyframe added. Change a recorded element or its visibility, then try again.", Status);
        }

        [Fact]
        public void SelectAffectedSelectsTheChosenChangedElementsOrAll()
        {
            UIApplication ui = Host.Open(Model);
            var selected = new List<long[]>();
            // Clicks Select affected and records the Revit selection it leaves, so each call adds
            // one snapshot.
            Action<Form> select = form => { FormScript.Apply(form, "click=Select affected;wait=Select affected"); selected.Add(ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value).ToArray()); };
            Run(ui, (Action<Form>)(form =>
            {
                // The 2 s key changes both crates at once: crate 20 is moved and crate 21 is
                // hidden. Then only the Crate [21] row is chosen in the grid.
                FormScript.Apply(form, "wait=Add Keyframe;move=20:0,0,6;hide=21;time=2;click=Add Keyframe;wait=Add Keyframe;affected=Crate [21]");
                select(form);
                ((DataGridView)FormScript.Find(form, "affected")).ClearSelection();
                // With no grid row chosen, Select affected falls back to every element the key
                // changed.
                select(form);
                form.Close();
            }));

            // First the chosen row alone gives {21}, then the cleared grid gives both changed
            // crates {20, 21}.
            Assert.Equal(new[] { new long[] { 21 }, new long[] { 20, 21 } }, selected);
        }

        [Fact]
        public void SceneFileIsSavedAndLoadedInANewSession()
        {
            UIApplication ui = Host.Open(Model);
            string path = Path.Combine(Folder, "scene.json");
            // The first session records and saves. Load reads the file back so the assertions
            // below can compare the second session against it.
            Run(ui, Record + ";scenePath=" + path + ";click=Save scene;wait=Save scene;close");
            Scene saved = SceneStore.Load(path);
            Run(ui, "wait=Add Keyframe;scenePath=" + path + ";click=Load scene;wait=Load scene;close");

            Assert.Equal("Scene loaded. Ready to export MP4 or preview.", Status);
            // The window's text shows the settings that were loaded: 4 s, 2 fps and 320 px, as
            // Record set them.
            Assert.Contains("Duration (s) | 4.00 | Frames per second | 2 | Export width (px) | 320", Host.Closed.Last());
            // Tracks are matched to elements through the element's UniqueId, not its ElementId.
            Func<long, ElementTrack> track = id => saved.Tracks.Single(t => t.UniqueId == ui.ActiveUIDocument.Document.GetElement(new ElementId(id)).UniqueId);
            ElementTrack lifted = track(20);
            Assert.True(lifted.ReplayGeometry);
            // Crate 20 has only two motion keys, 0 ft at 0 s and 6 ft at 2 s, because nothing
            // moved it at 4 s.
            Assert.Equal(new[] { 0.0, 6.0 }, lifted.Motion.Select(k => k.Pose.Z));
            // Crate 21 stays fully opaque at 0 s and 2 s and reaches 0 at 4 s, so its fade runs
            // over the 2 s to 4 s span.
            Assert.Equal(new[] { "0:1", "2:1", "4:0" }, track(21).Opacity.Select(k => k.Time + ":" + k.Value));

            // Putting different text where the saved document identity was makes the file belong
            // to another project, so loading it must be refused.
            File.WriteAllText(path, File.ReadAllText(path).Replace(saved.DocumentIdentity, "another project"));
            Run(ui, "wait=Add Keyframe;scenePath=" + path + ";click=Load scene;wait=Load scene;close");
            Assert.Equal("This scene belongs to another project.", Status);
        }

        [Fact]
        public void PreviewWritesBlendedPngFramesAndLeavesTheModelAsItWas()
        {
            UIApplication ui = Host.Open(Model);
            Document doc = ui.ActiveUIDocument.Document;
            Run(ui, Record + ";click=Preview;wait=Preview;close");

            Assert.StartsWith("Animation preview ready. PNG frames: ", Status);
            // The status line ends with the folder of the frames, and the path is cut off after
            // the fixed prefix.
            string[] frames = Directory.GetFiles(Status.Substring("Animation preview ready. PNG frames: ".Length)).OrderBy(f => f).ToArray();
            // 4 s at 2 fps gives frames for 0, 0.5, ... 4 s, so 4 * 2 + 1 = 9 frames, numbered
            // with six digits from frame-000000.
            Assert.Equal(Enumerable.Range(0, 9).Select(i => "frame-" + i.ToString("D6") + ".png"), frames.Select(Path.GetFileName));
            using (Bitmap start = new Bitmap(frames[0]), second = new Bitmap(frames[2]), faded = new Bitmap(frames[6]))
            {
                // The 32 by 16 ft crop at 320 px wide gives 10 px a foot and a height of 160.
                Assert.Equal(new Size(320, 160), faded.Size);
                // Crate 20 replayed halfway up at 1 s; crate 21 half faded at 3 s.
                Assert.Equal(96, start.GetPixel(40, 120).R);
                // At 0 s nothing is drawn at x 0, z 4 above crate 20, which stands at z 0..2
                // there. The 96 at (40, 120) is crate 20 at rest.
                Assert.Equal(255, start.GetPixel(40, 90).R);
                // Frame 2 is at 1 s, halfway to the 6 ft lift. Crate 20 spans z 3..5, so the same
                // pixel now shows the crate's 96.
                Assert.Equal(96, second.GetPixel(40, 90).R);
                // Frame 6 is at 3 s, halfway through crate 21's fade. Blending 96 and 255 equally
                // gives 175.5, which rounds to 175 or 176.
                Assert.InRange(faded.GetPixel(120, 120).R, 175, 176);
                // Pixel 200 is x 16, the wall's left face, at z 3, and it is drawn unblended.
                Assert.Equal(96, faded.GetPixel(200, 100).R);
            }
            // Rendering the frames must leave behind no extra 3D view, DirectShape or
            // DisplacementElement, and no undo entry for frame variants.
            Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(View3D)));
            Assert.Empty(new FilteredElementCollector(doc).Where(e => e is DirectShape || e is DisplacementElement));
            // Crate 21 was hidden while recording, and the preview leaves it hidden.
            Assert.True(doc.GetElement(new ElementId(21)).IsHidden((View)doc.GetElement(new ElementId(1))));
            Assert.DoesNotContain("Animation frame variant", doc.UndoHistory);
        }

        [Fact]
        public void ExportRendersTheFramesAndStopsAtTheMissingWindowsEncoder()
        {
            string output = Path.Combine(Folder, "animation.mp4");
            // The first Export MP4 click has no output path and asks for one. The second click,
            // made with the path set, goes on to export.
            Run(Host.Open(Model), Record + ";click=Export MP4;wait=Choose the MP4 output path.;outputPath=" + output + ";click=Export MP4;wait=Export MP4;close");

            Assert.Equal("Windows media components are unavailable on this computer.", Status);
            // The host lacks the Windows media encoder, so no MP4 is written.
            Assert.False(File.Exists(output));
            // No temporary file with the .zentanor-animation- prefix may remain in the folder
            // after the failed export.
            Assert.Empty(Directory.GetFiles(Folder, ".zentanor-animation-*"));
        }
    }
}
