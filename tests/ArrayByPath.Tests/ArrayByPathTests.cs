/*
 * Tests drive the array-by-path command against a small JSON model of one chair and four detail
 * lines, then read back every placed copy as its position and rotation. Each test opens the model
 * with a chosen selection and queues the answers for any pick prompts. It then runs the command
 * with a script that fills and clicks the options window and closes the later windows, and finally
 * checks the copies, the texts of the closed windows or the undo history. Remembered options live
 * in a static session setting, so the constructor clears it before every test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.SeparatedModule;

namespace ArrayByPath.Tests
{
    public class ArrayByPathTests
    {
        // Chair 20 faces +Y at (0, -5). Path: line 30 (0,0)-(10,0) joined to arc 31, centre (10, 5), radius 5,
        // from (10, 0) to (15, 5): 10 + 2.5π = 17.854 ft long. Line 32 runs (20, -10)-(40, -10); line 33 leaves
        // the joint of 30 and 31, so 30, 31 and 33 branch.
        private const string Model = @"{ ""Title"": ""Array"", ""ActiveViewId"": 1, ""Selection"": [SELECTION], ""Elements"": [
 { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
 { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""Chair"", ""FamilyName"": ""Chair-Breuer"", ""Category"": ""OST_Furniture"" },
 { ""$type"": ""FamilyInstance"", ""Id"": 20, ""Name"": ""Chair"", ""Category"": ""OST_Furniture"", ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, -5, 0] } },
 { ""$type"": ""DetailLine"", ""Id"": 30, ""Category"": ""OST_Lines"", ""OwnerViewId"": 1, ""Start"": [0, 0, 0], ""End"": [10, 0, 0] },
 { ""$type"": ""DetailLine"", ""Id"": 31, ""Category"": ""OST_Lines"", ""OwnerViewId"": 1,
   ""Curve"": { ""$type"": ""Arc"", ""Center"": [10, 5, 0], ""Radius"": 5, ""StartAngle"": -1.5707963267948966, ""EndAngle"": 0 } },
 { ""$type"": ""DetailLine"", ""Id"": 32, ""Category"": ""OST_Lines"", ""OwnerViewId"": 1, ""Start"": [20, -10, 0], ""End"": [40, -10, 0] },
 { ""$type"": ""DetailLine"", ""Id"": 33, ""Category"": ""OST_Lines"", ""OwnerViewId"": 1, ""Start"": [10, 0, 0], ""End"": [10, -4, 0] } ] }";

        /// <summary>
        /// Clicks each pick button and waits for Run before the next step; tests queue one pick
        /// answer per click, the source first and then the path.
        /// </summary>
        private const string PickBoth = "click=Pick element;wait=Run;click=Pick connected chain;wait=Run;";

        // Each test starts from the window's defaults.
        public ArrayByPathTests() { ZalnetraSessionSettings.LastArrayOptions = null; }

        private static UIApplication Open(string selection = "") => Host.Open(Model.Replace("SELECTION", selection));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>Runs the adapter's entry command with its windows answered; returns the windows' texts as they closed.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
        {
            Host.Run(() =>
            {
                string message = "";
                // The command must report Succeeded even when it refuses a path or places nothing;
                // refusals show only in the texts of the closed windows.
                Assert.Equal(Result.Succeeded, new ArrayFamilyByPathCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
                // Keeps running while the command's windows are open, so Host.Closed holds every
                // window the steps answered by the time it is read.
                Program.PumpWhileWindowsOpen(ui);
            }, steps);
            return Host.Closed;
        }

        /// <summary>The copies as "x y degrees", in creation order.</summary>
        private static string[] Copies(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(FamilyInstance)).Where(e => e.Id.Value != 20)
            .Select(e => (LocationPoint)e.Location).Select(p => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.#}", p.Point.X, p.Point.Y, p.Rotation * 180 / Math.PI)).ToArray();

        [Fact]
        public void PickedSourceIsCopiedByCountAlongAConnectedLineAndArcAlignedToThePath()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("e:20", "e:30,31");
            // The fourth copy is 3 × 4.4635 = 13.39 ft along, 3.39 ft into the arc; 3.39 / 5 =
            // 0.678 rad ≈ 38.9° round the centre gives (13.137, 1.106) and -90 + 38.9 = -51.1
            // degrees.
            List<string> closed = Run(ui, PickBoth + "Count=5;click=Run;wait=Run;close", "close");

            // 17.854 / 4 = 4.4635 ft apart; the source faces +Y, so copies on +X turn by -90 degrees.
            Assert.Equal(new[] { "0 0 -90", "4.463 0 -90", "8.927 0 -90", "13.137 1.106 -51.1", "15 5 0" }, Copies(ui));
            // The result window reports how many copies were placed.
            Assert.Contains(closed, t => t.Contains("Created 5 copy/copies."));
            // One undo entry shows that all the copies went in under a single named transaction.
            Assert.Equal(new[] { "ZALNETRA - Array By Path" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void TheSelectionGivesSourceAndPathOnOpeningAndThroughUseCurrentSelection()
        {
            UIApplication ui = Open("20, 32");
            Run(ui, (Action<Form>)(form =>
            {
                Assert.Contains("1 path segment", FormScript.Describe(form));
                // The delegate then reselects 30 and 31 and takes the path from the current
                // selection, so Count=3 spreads copies 8.927 ft apart over the 17.854 ft chain.
                ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(30), new ElementId(31) });
                FormScript.Apply(form, "click=Use current selection[2];wait=Run;Count=3;click=Run;wait=Run;close");
            }), "close");

            Assert.Equal(new[] { "0 0 -90", "8.927 0 -90", "15 5 0" }, Copies(ui));
        }

        [Fact]
        public void RectanglesPickTheSourceAndThePath()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("r:-1,-6,1,-4", "r:19,-11,41,-9");
            Run(ui, "click=Pick by area;wait=Run;click=Pick by area[2];wait=Run;Count=3;click=Run;wait=Run;close", "close");

            // Count=3 on the 20 ft line gives 10 ft steps from (20, -10) to (40, -10); the line
            // runs along +X, so the rotation is -90 again.
            Assert.Equal(new[] { "20 -10 -90", "30 -10 -90", "40 -10 -90" }, Copies(ui));
        }

        [Fact]
        public void OnePickedArcIsSpacedByItsLength()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("e:20", "e:31");
            Run(ui, "click=Pick element;wait=Run;click=Pick one line or curve;wait=Run;Count=3;click=Run;wait=Run;close", "close");

            // Arc 31 alone is 5 × π/2 = 7.854 ft long, so three copies are 3.927 ft apart; the
            // middle one is 45° round from (10, 0), at (10 + 5 sin 45°, 5 − 5 cos 45°) = (13.536,
            // 1.464), turned -45.
            Assert.Equal(new[] { "10 0 -90", "13.536 1.464 -45", "15 5 0" }, Copies(ui));
        }

        [Fact]
        public void PicksAreRememberedForTheirDocumentOnly()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("e:20", "e:30");
            // The picks are made and the window is closed without Run.
            Run(ui, PickBoth + "close");
            Run(ui, "Count=2;click=Run;wait=Run;close", "close");
            Assert.Equal(new[] { "0 0 -90", "10 0 -90" }, Copies(ui));

            // A freshly opened model starts with no remembered source or path, as its only closed
            // window shows.
            List<string> other = Run(Open(), "close");
            Assert.Contains("No element selected | Array path | No path selected", other.Single());
        }

        [Fact]
        public void ByDistanceFitsWholeStepsAndSpreadsThemOverTheWholePath()
        {
            UIApplication ui = Open();
            // 1500 mm = 4.921 ft fits 3 times into 17.854 ft: 4 points, 5.951 ft apart; the last is removed.
            PickAnswers.Enqueue("e:20", "e:30,31");
            Run(ui, PickBoth + "By distance=true;Distance (mm)=1500;Remove last item=true;click=Run;wait=Run;close", "close");

            // The third point lies 11.902 ft along the path, 1.902 ft into the arc; 1.902 / 5 =
            // 0.380 rad ≈ 21.8°, so -90 + 21.8 = -68.2 degrees.
            Assert.Equal(new[] { "0 0 -90", "5.951 0 -90", "11.857 0.358 -68.2" }, Copies(ui));
        }

        [Theory]
        [InlineData(false, 90, "90")]
        [InlineData(true, 15, "-75")]
        public void RotationIsFixedOrAddedToThePathAlignment(bool align, int degrees, string expected)
        {
            UIApplication ui = Open("20, 32");
            // Without alignment the copies take the entered 90 degrees; with alignment the 15 is
            // added to the line's -90, which gives -75.
            Run(ui, "Align element direction to path=" + align + ";Rotation degrees=" + degrees + ";Count=2;click=Run;wait=Run;close", "close");

            Assert.Equal(new[] { "20 -10 " + expected, "40 -10 " + expected }, Copies(ui));
        }

        [Fact]
        public void RemovingFirstAndLastOfTwoPlacesNothing()
        {
            UIApplication ui = Open("20, 32");
            // Removing the first and last of two points leaves none, so the command warns, places
            // nothing and leaves no undo entry.
            List<string> closed = Run(ui, "Count=2;Remove first item=true;Remove last item=true;click=Run;wait=Run;close", "close");

            Assert.Contains(closed, t => t.Contains("No points remain after removing first/last items."));
            Assert.Empty(Copies(ui));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Theory]
        [InlineData("e:30,32", "The selected path is disconnected.")]
        [InlineData("e:30,31,33", "The selected path branches.")]
        public void BrokenPathsAreRefusedAndNotRemembered(string pick, string refusal)
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("e:20", pick);
            // The steps are the script, a close for the refusal window and a close for the message
            // that Run shows because the refused path was not kept.
            List<string> closed = Run(ui, PickBoth + "click=Run;wait=Run;close", "close", "close");

            Assert.Contains(refusal, closed[0]);
            Assert.Contains("Select one line or a connected chain of lines or curves.", closed[1]);
            Assert.Empty(Copies(ui));
        }

        [Fact]
        public void TheModuleStateCarriesTheOptionsAcrossARestart()
        {
            // The options are set and the window is closed without running, which still stores
            // them in the session setting.
            Run(Open(), "By distance=true;Distance (mm)=1500;Remove first item=true;close");
            ZentanorSeparatedToolModule module = new ZentanorSeparatedToolModule();
            // Export, clear and import act as a restart: the imported state must restore the
            // setting that the next window then shows.
            var state = module.ExportState();
            ZalnetraSessionSettings.LastArrayOptions = null;
            module.ImportState(state);

            string shown = null;
            Run(Open(), (Action<Form>)(form => { shown = FormScript.Describe(form); form.Close(); }));
            Assert.Contains("Distance (mm) | 1,500.00", shown);
            Assert.Equal(ArrayMethod.ByDistance, ZalnetraSessionSettings.LastArrayOptions.Method);
            Assert.True(ZalnetraSessionSettings.LastArrayOptions.RemoveFirst);

            // One extra byte on the payload makes ImportState throw InvalidDataException instead
            // of loading the state.
            state.Payload = state.Payload.Concat(new byte[] { 0 }).ToArray();
            Assert.Throws<System.IO.InvalidDataException>(() => module.ImportState(state));
        }
    }
}
