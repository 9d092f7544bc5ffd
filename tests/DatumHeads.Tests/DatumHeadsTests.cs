/*
 * Tests the datum head tool on an inline JSON model whose ACTIVE, READONLY, SELECTION and B_HEADS
 * markers are filled in by Open. Each test runs DatumHeadsCommand.RunFromPyRevit through Host.Run
 * with scripted window steps (action, scope, kind, ends, gap, click), sometimes after queuing pick
 * answers. It then reads which ends show a head in a view and where a moved head's leader is
 * anchored. Runs that should change nothing are checked by an empty undo history, and several
 * changing runs are checked for one named undo step.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.LevelBubbleControl;

namespace DatumHeads.Tests
{
    public class DatumHeadsTests
    {
        // Plans 10 and 12 (1:100): grids A, B, C 2 ft apart (their 8 mm circles overlap), D apart, 1 across
        // with both heads; by default a grid shows its End1 head (y = 30). Elevation 11 shows levels 401, 402
        // and grid 1. Heads are 2 * 4 mm / 304.8 * 100 = 2.6247 ft across.
        private const string Model = @"{ ""ActiveViewId"": ACTIVE, ""IsReadOnly"": READONLY, ""Selection"": [SELECTION], ""Elements"": [
  { ""$type"": ""ViewPlan"", ""Id"": 10, ""Name"": ""Level 1"", ""Scale"": 100 },
  { ""$type"": ""ViewPlan"", ""Id"": 12, ""Name"": ""Level 2"", ""Scale"": 100 },
  { ""$type"": ""ViewSection"", ""Id"": 11, ""Name"": ""South"", ""ViewType"": ""Elevation"", ""Scale"": 100, ""RightDirection"": [1, 0, 0], ""UpDirection"": [0, 0, 1] },
  { ""$type"": ""View3D"", ""Id"": 14, ""Name"": ""3D"", ""ViewType"": ""ThreeD"" },
  { ""$type"": ""Grid"", ""Id"": 301, ""Name"": ""A"", ""Start"": [0, 0, 0], ""End"": [0, 30, 0] },
  { ""$type"": ""Grid"", ""Id"": 302, ""Name"": ""B"", ""Start"": [2, 0, 0], ""End"": [2, 30, 0] B_HEADS },
  { ""$type"": ""Grid"", ""Id"": 303, ""Name"": ""C"", ""Start"": [4, 0, 0], ""End"": [4, 30, 0] },
  { ""$type"": ""Grid"", ""Id"": 304, ""Name"": ""D"", ""Start"": [20, 0, 0], ""End"": [20, 30, 0] },
  { ""$type"": ""Grid"", ""Id"": 305, ""Name"": ""1"", ""Start"": [-5, 10, 0], ""End"": [25, 10, 0], ""Views"": { ""10"": { ""Heads"": [true, true] }, ""11"": { ""Heads"": [true, false] } } },
  { ""$type"": ""Level"", ""Id"": 401, ""Name"": ""Level 1"", ""Elevation"": 0, ""Start"": [-5, 0, 0], ""End"": [25, 0, 0], ""Views"": { ""11"": {} } },
  { ""$type"": ""Level"", ""Id"": 402, ""Name"": ""Level 2"", ""Elevation"": 12, ""Start"": [-5, 0, 0], ""End"": [25, 0, 0], ""Views"": { ""11"": {} } } ] }";

        /// <summary>
        /// Sheet lengths converted to model feet at 1:100. Circle is an 8 mm head: 8 / 304.8 * 100
        /// = 2.6247 ft. Millimetre is 1 mm: 100 / 304.8 = 0.3281 ft.
        /// </summary>
        private const double Circle = 8 / 304.8 * 100, Millimetre = 100 / 304.8;

        /// <summary>
        /// With bHeads empty, grid B has no view entry and shows the default End1 head. A value
        /// such as "[false, false]" adds an entry that hides both of its heads in view 10 only.
        /// </summary>
        private static UIApplication Open(string selection = "", int active = 10, string bHeads = "", bool readOnly = false)
            => Host.Open(Model.Replace("ACTIVE", active.ToString()).Replace("SELECTION", selection).Replace("READONLY", readOnly ? "true" : "false")
                .Replace("B_HEADS", bHeads.Length == 0 ? "" : @", ""Views"": { ""10"": { ""Heads"": " + bHeads + " } }"));

        private static System.Collections.Generic.List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() => DatumHeadsCommand.RunFromPyRevit(ui), steps);
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static DatumPlane Datum(UIApplication ui, long id) => (DatumPlane)Doc(ui).GetElement(new ElementId(id));
        private static View View(UIApplication ui, long id) => (View)Doc(ui).GetElement(new ElementId(id));
        /// <summary>
        /// Returns End0 then End1 visibility for the datum in the given view, which is view 10 by
        /// default.
        /// </summary>
        private static bool[] Heads(UIApplication ui, long id, long view = 10)
            => new[] { Datum(ui, id).IsBubbleVisibleInView(DatumEnds.End0, View(ui, view)), Datum(ui, id).IsBubbleVisibleInView(DatumEnds.End1, View(ui, view)) };
        /// <summary>Where a head sits across its row (x for the vertical grids); null when it has no leader.</summary>
        private static double? HeadX(UIApplication ui, long id, long view = 10) => Datum(ui, id).GetLeader(DatumEnds.End1, View(ui, view))?.Anchor.X;

        [Fact]
        public void CleaningTheActiveViewSpreadsOverlappingCirclesInNameOrderOnLeaders()
        {
            UIApplication ui = Open();
            var shown = Run(ui, "action=Clean grid circles;scope=All in active view;gap=;click=Apply", "close");

            // A blank gap means 1 mm. B, the middle name, keeps its place at x 2, while A is
            // pushed left and C right by one circle plus the gap: 2 - 2.6247 - 0.3281 = -0.9528
            // and 2 + 2.9528 = 4.9528. D at x 20 overlaps nothing.
            Assert.Equal(2 - Circle - Millimetre, HeadX(ui, 301).Value, 6);
            Assert.Null(HeadX(ui, 302));
            Assert.Equal(2 + Circle + Millimetre, HeadX(ui, 303).Value, 6);
            Assert.Null(HeadX(ui, 304));
            // Only the active view changes, so the same grid in view 12 gets no leader.
            Assert.Null(HeadX(ui, 301, 12));
            Assert.Equal(new[] { "CPT - Clean grid circles" }, Doc(ui).UndoHistory);
            Assert.Contains("Level 1 [10]: A [301] / End1, C [303] / End1 moved (verified)", shown[1]);
        }

        [Fact]
        public void CleaningChosenOrAllProjectViewsCleansEachAndRemembersTheChoiceForThisProject()
        {
            UIApplication ui = Open();
            // The views window is the second one answered, so its summary is the third message.
            var shown = Run(ui, "action=Clean grid circles;scope=Project - choose views;gap=0;click=Apply", "views=FloorPlan | Level 2;click=Apply", "close");
            Assert.Null(HeadX(ui, 301));
            // With a zero gap, A sits exactly one circle from B: 2 - 2.6247 = -0.6247. View 10 was
            // not chosen, so A has no leader there.
            Assert.Equal(2 - Circle, HeadX(ui, 301, 12).Value, 6);
            Assert.Contains("1 view(s)", shown[2]);

            // The saved view is checked again when the picker opens, so Apply alone runs it.
            ui = Open();
            // No views step is given; the choice saved by the previous run is ticked again, so
            // Apply alone cleans view 12.
            Run(ui, "action=Clean grid circles;scope=Project - choose views;click=Apply", "click=Apply", "close");
            Assert.NotNull(HeadX(ui, 303, 12));

            ui = Open();
            shown = Run(ui, "action=Clean grid circles;scope=Project - all views;click=Apply", "close");
            Assert.NotNull(HeadX(ui, 303, 10));
            Assert.NotNull(HeadX(ui, 303, 12));
            // Views 10 and 12 each move A and C, which makes four heads. South is counted among
            // the three views even though it has nothing to move.
            Assert.Contains("4 grid heads moved in 3 view(s)", shown[1]);
            Assert.Contains("South [11]: no overlapping circles", shown[1]);
        }

        [Fact]
        public void ShowingBothEndsOnTheSelectionChangesTheGridsOfThisViewAndIsTheNextDefault()
        {
            UIApplication ui = Open("301, 302, 401");
            // The scope label carries the selection count, three here.
            var shown = Run(ui, "action=Show heads;scope=Use current selection (3);kind=Levels and grids;ends=Both ends;click=Apply", "close");

            Assert.Equal(new[] { true, true }, Heads(ui, 301));
            Assert.Equal(new[] { true, true }, Heads(ui, 302));
            // C was not selected, and level 401 keeps the End1-only head it started with in
            // elevation 11.
            Assert.Equal(new[] { false, true }, Heads(ui, 303));
            Assert.Equal(new[] { false, true }, Heads(ui, 401, 11));
            Assert.Equal(new[] { "CPT - Datum heads" }, Doc(ui).UndoHistory);
            // Two selected grids with two ends each give the four ends reported.
            Assert.Contains("4 ends set to shown", shown[1]);
            // The options read back with argument 0 hold Both, the ends choice made in this run.
            using (DatumHeadsOptions options = new DatumHeadsOptions(0)) Assert.Equal(HeadEnd.Both, options.Settings.End);
        }

        [Fact]
        public void HidingThePickedSideOfPickedGridsLeavesTheViewsWorkPlaneAsItWas()
        {
            UIApplication ui = Open();
            // The elements pick comes first, then a point pick at (2, 31) that decides which side
            // to hide.
            PickAnswers.Enqueue("e:301,302,305", "p:2,31");
            Run(ui, "action=Hide heads;scope=Pick elements;kind=Levels and grids;ends=Pick side in view;click=Apply", "close");

            // A and B only showed their End1 head at y 30, which is the end nearer the click, so
            // hiding it leaves neither end shown.
            Assert.Equal(new[] { false, false }, Heads(ui, 301));
            Assert.Equal(new[] { false, false }, Heads(ui, 302));
            // Grid 1's nearer head to the click (2, 31) is its End0 at (-5, 10).
            Assert.Equal(new[] { false, true }, Heads(ui, 305));
            // After the point pick, the view has no work plane and no sketch plane element is left
            // in the document.
            Assert.Null(View(ui, 10).SketchPlane);
            Assert.Empty(new FilteredElementCollector(Doc(ui)).OfClass(typeof(SketchPlane)));
        }

        [Fact]
        public void SwappingExchangesTheHeadsOfEachGridInTheActiveView()
        {
            UIApplication ui = Open();
            var shown = Run(ui, "action=Swap heads;scope=All in active view;kind=Grids;click=Apply", "close");

            // Each grid in view 10 has its two ends exchanged, so A's End1-only state becomes
            // End0-only. Grid 1 shows both heads and stays the same. Five grids with two ends each
            // give the ten ends reported.
            Assert.Equal(new[] { true, false }, Heads(ui, 301));
            Assert.Equal(new[] { true, false }, Heads(ui, 304));
            Assert.Equal(new[] { true, true }, Heads(ui, 305));
            // View 12 keeps the default, because only the active view is changed.
            Assert.Equal(new[] { false, true }, Heads(ui, 301, 12));
            Assert.Contains("10 ends swapped between the two ends", shown[1]);
        }

        [Fact]
        public void PickedEndsAreShownEachAtTheEndNearestItsClick()
        {
            UIApplication ui = Open();
            // Each entry is an element id and a click point. Grid 304 is clicked at (20, 1),
            // beside its End0 at y 0; grid 303 is clicked at (4, 29), beside its End1 at y 30.
            PickAnswers.Enqueue("e:304@20;1,303@4;29");
            Run(ui, "action=Show heads;scope=Pick ends;click=Apply", "close");

            Assert.Equal(new[] { true, true }, Heads(ui, 304));
            // C's End1 was already shown, so the pick leaves it as it was.
            Assert.Equal(new[] { false, true }, Heads(ui, 303));
        }

        [Theory]
        [InlineData("Levels", new[] { true, true }, new[] { true, false })]
        [InlineData("Grids", new[] { false, true }, new[] { true, true })]
        public void TheElementsChoiceDecidesWhetherLevelsOrGridsChange(string kind, bool[] level, bool[] grid)
        {
            UIApplication ui = Open(active: 11);
            // In elevation 11 the kind choice decides the targets: Levels changes level 402 only,
            // and Grids changes grid 1 only. The element that was not chosen keeps its starting
            // heads.
            Run(ui, "action=Show heads;scope=All in active view;kind=" + kind + ";ends=Both ends;click=Apply", "close");

            Assert.Equal(level, Heads(ui, 402, 11));
            Assert.Equal(grid, Heads(ui, 305, 11));
        }

        [Theory]
        [InlineData("0", 0.0)]
        [InlineData("", 1.0)]
        [InlineData("2.5", 2.5)]
        public void TheGapSetsTheClearSpaceBetweenCirclesOnTheSheet(string gap, double clear)
        {
            UIApplication ui = Open("301, 302");
            Run(ui, "action=Clean grid circles;scope=Use current selection (2);gap=" + gap + ";click=Apply", "close");

            // Only the selected grids take part; with two, the first name keeps its place.
            Assert.Null(HeadX(ui, 301));
            // A at x 0 stays, and B moves to one circle plus the clear space from it. With a blank
            // gap: 2.6247 + 1 × 0.3281 = 2.9528 ft.
            Assert.Equal(Circle + clear * Millimetre, HeadX(ui, 302).Value, 6);
            // C overlaps B but was not selected, so it gets no leader.
            Assert.Null(HeadX(ui, 303));
        }

        [Fact]
        public void HiddenHeadsTakeNoPartAndAGapOutOfRangeIsRefusedInTheWindow()
        {
            UIApplication ui = Open(bHeads: "[false, false]");
            var shown = Run(ui, "action=Clean grid circles;scope=All in active view;gap=;click=Apply", "close");
            // With B's heads hidden, only A at x 0 and C at x 4 remain. A 4 ft spacing is more
            // than the 2.6247 ft circle, so nothing overlaps and the undo history stays empty.
            Assert.Null(HeadX(ui, 301));
            Assert.Null(HeadX(ui, 303));
            Assert.Empty(Doc(ui).UndoHistory);
            Assert.Contains("No heads changed", shown[1]);

            // The message is modal over the window, which is then closed.
            shown = Run(ui, "action=Clean grid circles;scope=All in active view;gap=150;click=Apply;close", "close");
            // A 150 mm gap is out of range, so the second message is the refusal and the model is
            // left unchanged.
            Assert.Contains("Enter 0 to 100 mm, or leave it blank.", shown[1]);
            Assert.Empty(Doc(ui).UndoHistory);
        }

        /// <summary>
        /// A lone level gives nothing to clean, because cleaning takes straight grids only. The 3D
        /// view and the read-only project are refused before any work starts.
        /// </summary>
        [Theory]
        [InlineData("401", 10, false, "Show heads;scope=Use current selection (1)", "No eligible levels or grids were selected.")]
        [InlineData("401", 10, false, "Clean grid circles;scope=Use current selection (1)", "No eligible straight grids were selected.")]
        [InlineData("", 14, false, "Show heads;scope=All in active view", "Activate a plan, section or elevation for picking.")]
        [InlineData("", 10, true, "Show heads;scope=All in active view", "Open an editable project.")]
        public void WorkThatCannotRunIsReportedAndChangesNothing(string selection, int active, bool readOnly, string action, string message)
        {
            UIApplication ui = Open(selection, active, readOnly: readOnly);
            // For a read-only project only a close step is scripted, and the refusal is expected
            // as the last message.
            var shown = readOnly ? Run(ui, "close") : Run(ui, "action=" + action + ";click=Apply", "close");

            // Last is used because the number of messages before the report differs from case to
            // case.
            Assert.Contains(message, shown.Last());
            Assert.Empty(Doc(ui).UndoHistory);
        }
    }
}
