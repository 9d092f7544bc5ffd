/*
 * Tests the leader spacing tool, which restacks selected annotations downward so that each one's
 * top sits a fixed sheet gap below the previous one's bottom. Host.Open loads a JSON model with
 * the chosen selection, and Run drives LeaderSpacingEntry.Execute through scripted window steps,
 * returning the text of each window shown. Y reads an annotation's vertical position, the
 * coordinate for a text note and the head for a tag. The last tests check EligibleAnnotationFilter
 * and SpacingPlan.Offsets directly. Before every test the constructor opens an empty model and
 * deletes the saved settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.LeaderSpacing;

namespace LeaderSpacing.Tests
{
    public class LeaderSpacingTests
    {
        // Plan 1 at 1:100: notes 101 (top 12, bottom 11) and 102 (11.5 / 10.5) with kinked leaders,
        // door tags 103 (free end, 9.4 / 8.6) and 104 (attached, 9.2 / 8.4) with elbows; 105 has a
        // straight leader, 106 is pinned, 107 has no leader, 108 belongs to plan 2.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/LeaderSpacing.json"));
        private static string Settings => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZALNETRA", "LeaderSpacing", "settings.xml");

        public LeaderSpacingTests() { Host.Open("{}"); File.Delete(Settings); }

        private static UIApplication Open(string selection = "101, 102, 103, 104")
            => Host.Open(Model.Replace("\"Selection\": [101, 102, 103, 104]", "\"Selection\": [" + selection + "]"));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static double Y(UIApplication ui, long id)
        {
            Element e = Doc(ui).GetElement(new ElementId(id));
            // Any element that is neither a text note nor an IndependentTag makes the cast throw.
            return e is TextNote note ? note.Coord.Y : ((IndependentTag)e).TagHeadPosition.Y;
        }
        private static List<string> Run(UIApplication ui, params object[] steps) => Host.Run(() => LeaderSpacingEntry.Execute(ui), steps);

        /// <summary>
        /// At 1:100 a 2 mm gap is 200 mm, or 0.656 ft, in the model. Note 101 keeps its top at 12.
        /// Note 102 has a height of 1, so its top goes to 11 - gap and its bottom to 10 - gap. Tag
        /// 103's top is then 10 - 2 gap, and its head, 0.4 below the top, is 9.6 - 2 gap.
        /// </summary>
        [Fact]
        public void SelectedLeadersStackDownwardByTheSheetGapAsOneUndoStep()
        {
            UIApplication ui = Open();
            Run(ui, "gap=2;click=Preview;click=Apply");

            // 2 mm at 1:100 is 0.656 ft: each top lands that far below the previous bottom.
            double gap = 200 / 304.8;
            Assert.Equal(new[] { 12, 11 - gap, 9.6 - 2 * gap, 8.8 - 3 * gap }.Select(v => Math.Round(v, 6)),
                new long[] { 101, 102, 103, 104 }.Select(id => Math.Round(Y(ui, id), 6)));
            Leader leader = ((TextNote)Doc(ui).GetElement(new ElementId(102))).GetLeaders()[0];
            // Note 102's leader end stays at (2,4), while its elbow moves down with the note.
            Assert.Equal(new[] { 2.0, 4.0, Math.Round(10.5 - gap, 9) }, new[] { leader.End.X, leader.End.Y, leader.Elbow.Y }.Select(v => Math.Round(v, 9)));
            IndependentTag tag = (IndependentTag)Doc(ui).GetElement(new ElementId(103));
            Reference door = tag.GetTaggedReferences()[0];
            // Tag 103's free leader end ends at y 1, and its elbow ends level with the moved head.
            // The whole move is a single named undo entry, and the gap is saved in the settings
            // file.
            Assert.Equal(1.0, tag.GetLeaderEnd(door).Y, 9);
            Assert.Equal(tag.TagHeadPosition.Y, tag.GetLeaderElbow(door).Y, 9);
            Assert.Equal(new[] { "ZENTANOR - Leader Spacing" }, Doc(ui).UndoHistory);
            Assert.Contains("gapMillimetres=\"2\"", File.ReadAllText(Settings));
        }

        /// <summary>
        /// A preview must not survive a cancel: the positions stay at the originals (12, 11.5, 9,
        /// 8.8) and no undo entry is left.
        /// </summary>
        [Fact]
        public void CancelAfterPreviewLeavesTheModelAsItWas()
        {
            UIApplication ui = Open();
            Run(ui, "gap=5;click=Preview;click=Cancel");
            Assert.Equal(new[] { 12, 11.5, 9, 8.8 }, new long[] { 101, 102, 103, 104 }.Select(id => Y(ui, id)));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        /// <summary>
        /// Six items are preselected, but the filter refuses 105 and 106, so the selection-based
        /// buttons show 4. The second window shown, index 1, is the one reopened after the button.
        /// </summary>
        [Theory]
        [InlineData("Pick items", "e:101,103", "2 selected")]
        [InlineData("Window select", "r:-1,-1,16,13", "4 selected")]
        [InlineData("All in view", null, "4 selected")]
        [InlineData("Use selection", null, "4 selected")]
        public void ASelectionButtonReopensTheWindowOnTheNewSelection(string button, string pick, string expected)
        {
            UIApplication ui = Open("101, 102, 103, 104, 105, 106");
            if (pick != null) PickAnswers.Enqueue(pick);
            List<string> shown = Run(ui, "click=" + button, "click=Cancel");
            Assert.Contains(expected + "  |  Level 1", shown[1]);
        }

        /// <summary>
        /// None of 105 to 107 is eligible, so the tool starts picking at once. The pick of 101 and
        /// 105 keeps only 101, giving 1 selected. A later pick of 102 alone is refused with a
        /// message, and the window returns with the previous single item.
        /// </summary>
        [Fact]
        public void WithoutAnEligibleSelectionItPicksAndAShortReselectionKeepsThePrevious()
        {
            UIApplication ui = Open("105, 106, 107");
            PickAnswers.Enqueue("e:101,105", "e:102");
            List<string> shown = Run(ui, "click=Pick items", "close", "click=Cancel");
            Assert.Contains("1 selected; at least two needed", shown[0]);
            Assert.Contains("Selection needs two items", shown[1]);
            Assert.Contains("1 selected; at least two needed", shown[2]);

            // Esc at the first pick ends the tool with no window.
            PickAnswers.Enqueue("cancel");
            Assert.Empty(Run(Open("")));
        }

        /// <summary>
        /// 101, 103 and 104 pass the filter. 105 (straight leader), 106 (pinned), 107 (no leader)
        /// and 108 (another view) are refused, and so is element 20.
        /// </summary>
        [Theory]
        [InlineData(101, true)]
        [InlineData(103, true)]
        [InlineData(104, true)]
        [InlineData(105, false)]
        [InlineData(106, false)]
        [InlineData(107, false)]
        [InlineData(108, false)]
        [InlineData(20, false)]
        public void OnlyUnpinnedKinkedLeadersOfTheActiveViewAreEligible(long id, bool eligible)
        {
            UIApplication ui = Open();
            Assert.Equal(eligible, new EligibleAnnotationFilter(ui.ActiveUIDocument.ActiveGraphicalView).AllowElement(Doc(ui).GetElement(new ElementId(id))));
        }

        /// <summary>
        /// The first offset is 0. The second top must land on the first bottom, 8, so its offset is
        /// 8 - 9 = -1 and its bottom becomes 7. The third top must reach 7, giving 7 - 3 = 4.
        /// </summary>
        [Fact]
        public void GapZeroMakesEachTopTouchThePreviousBottomMovingUpOrDown()
            => Assert.Equal(new[] { 0.0, -1, 4 }, SpacingPlan.Offsets(new[] { 10.0, 9, 3 }, new[] { 8.0, 8, 1 }, 0));

        /// <summary>
        /// The three cases are a single item, a negative gap, and an item whose top equals its
        /// bottom.
        /// </summary>
        [Theory]
        [InlineData(new[] { 10.0 }, new[] { 8.0 }, 1)]
        [InlineData(new[] { 10.0, 4 }, new[] { 8.0, 2 }, -1)]
        [InlineData(new[] { 10.0, 4 }, new[] { 8.0, 4 }, 1)]
        public void OffsetsRefuseFewerThanTwoANegativeGapOrAFlatHead(double[] tops, double[] bottoms, double gap)
            => Assert.Throws<ArgumentException>(() => SpacingPlan.Offsets(tops, bottoms, gap));
    }
}
