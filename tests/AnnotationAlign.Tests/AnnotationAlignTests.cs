/*
 * These tests run the annotation align command against a small JSON model in the test host. The
 * model holds a plan and an elevation with notes, tags, datums and a filled region. Each test
 * drives the window with FormScript steps and answers Revit's pick prompts from PickAnswers. It
 * then checks where notes and tag heads ended up, what the window showed as it closed, and the
 * undo history. Picks are queued strings: "e:" with element ids, "e:id/n" for an element's edge,
 * and "r:" with two corners for an area. Pick answers are queued in the order the prompts come.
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
using Zalnetra.JalveLio.AnnotationAlign;

namespace AnnotationAlign.Tests
{
    public class AnnotationAlignTests
    {
        // Plan 10 at 1:100 (paper sizes x100): grid A at x=10, reference plane at x=40, filled region 106 (edge 1 at x=34),
        // notes 101 (leader end 0,14; body x 2..7) and 102 (x 6..9), pinned note 107, door tag 103 (free leader end
        // at door 201; body x 14..16), room tags 104 (no leader) and 105 (leader). Elevation 11 holds notes 111 and 112.
        private const string Model = @"{ ""Title"": ""Annotations"", ""ActiveViewId"": 10, ""Selection"": [101, 102, 107], ""Elements"": [
 { ""$type"": ""ViewPlan"", ""Id"": 10, ""Name"": ""Level 1"", ""Scale"": 100 },
 { ""$type"": ""ViewSection"", ""Id"": 11, ""Name"": ""South"", ""ViewType"": ""Elevation"", ""Scale"": 100, ""UpDirection"": [0, 0, 1] },
 { ""$type"": ""Grid"", ""Id"": 301, ""Name"": ""A"", ""Start"": [10, -10, 0], ""End"": [10, 40, 0] },
 { ""$type"": ""ReferencePlane"", ""Id"": 303, ""Name"": ""Axis"", ""BubbleEnd"": [40, -10, 0], ""FreeEnd"": [40, 40, 0] },
 { ""$type"": ""Level"", ""Id"": 402, ""Name"": ""Level 2"", ""Elevation"": 12 },
 { ""$type"": ""FamilyInstance"", ""Id"": 201, ""Name"": ""Door 1"", ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [12, 3, 0] } },
 { ""$type"": ""TextNote"", ""Id"": 101, ""OwnerViewId"": 10, ""Coord"": [2, 20, 0], ""Width"": 0.05, ""Leaders"": [ { ""End"": [0, 14, 0], ""Elbow"": [1, 17, 0] } ] },
 { ""$type"": ""TextNote"", ""Id"": 102, ""OwnerViewId"": 10, ""Coord"": [6, 10, 0], ""Width"": 0.03 },
 { ""$type"": ""TextNote"", ""Id"": 107, ""OwnerViewId"": 10, ""Coord"": [3, 26, 0], ""Pinned"": true },
 { ""$type"": ""IndependentTag"", ""Id"": 103, ""OwnerViewId"": 10, ""TaggedIds"": [201], ""TagHeadPosition"": [15, 6, 0], ""HasLeader"": true,
   ""LeaderEndCondition"": ""CONDITION"", ""LeaderEnds"": { ""201"": [12.5, 3.5, 0] } },
 { ""$type"": ""RoomTag"", ""Id"": 104, ""OwnerViewId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 14, 0] } },
 { ""$type"": ""RoomTag"", ""Id"": 105, ""OwnerViewId"": 10, ""HasLeader"": true, ""TagHeadPosition"": [27, 9, 0], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [24, 4, 0] } },
 { ""$type"": ""FilledRegion"", ""Id"": 106, ""Name"": ""Solid"", ""OwnerViewId"": 10, ""Boundary"": [[30, 0, 0], [34, 0, 0], [34, 4, 0], [30, 4, 0]] },
 { ""$type"": ""TextNote"", ""Id"": 111, ""OwnerViewId"": 11, ""Coord"": [5, 0, 8] },
 { ""$type"": ""TextNote"", ""Id"": 112, ""OwnerViewId"": 11, ""Coord"": [12, 0, 5] } ] }";

        /// <summary>
        /// Chooses the annotations and the reference, aligns, then waits for the window to return
        /// to Select annotations before closing.
        /// </summary>
        private const string Align = "click=Select annotations;wait=Pick reference;click=Pick reference;wait=Align selected;click=Align selected;wait=Select annotations;close";

        public AnnotationAlignTests()
        {
            // The tool keeps its settings under a path relative to the working folder on this platform.
            Directory.SetCurrentDirectory(Host.Folder);
        }

        /// <summary>
        /// The tag's leader end condition is put into the model text, Free unless a test asks for
        /// Attached.
        /// </summary>
        private static UIApplication Open(string condition = "Free") => Host.Open(Model.Replace("CONDITION", condition));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static T Get<T>(UIApplication ui, long id) where T : Element => (T)Doc(ui).GetElement(new ElementId(id));
        private static XYZ Coord(UIApplication ui, long id) => Get<TextNote>(ui, id).Coord;
        /// <summary>
        /// Tag 103's leader end at its first tagged reference, door 201.
        /// </summary>
        private static XYZ TagEnd(UIApplication ui) => Get<IndependentTag>(ui, 103).GetLeaderEnd(Get<IndependentTag>(ui, 103).GetTaggedReferences()[0]);

        /// <summary>Runs the wrapper's entry type with its window answered; returns the window's texts as it closed.</summary>
        private static string Run(UIApplication ui, string steps, params string[] picks)
        {
            // The answers must be queued before the command starts, because its picks read them in
            // order.
            PickAnswers.Enqueue(picks);
            Host.Run(() =>
            {
                string message = "";
                Assert.Equal(Result.Succeeded, new AnnotationAlignCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
                // Keeps Revit idling until the window is closed by the steps.
                RevitHost.Program.PumpWhileWindowsOpen(ui);
            }, steps);
            // Exactly one window must have closed in the run.
            return Host.Closed.Single();
        }

        [Fact]
        public void SelectedNotesAlignLeftOnAGridAndTheirLeaderEndsStay()
        {
            UIApplication ui = Open();
            string shown = Run(ui, "mode=Left / Bottom;selection=Current selection;reference=Line / datum element;" + Align, "e:301");

            // Left on grid A at x 10: note 101's body spans x 2..7, so it moves 8 and its point
            // goes from 2 to 10.
            Assert.True(Coord(ui, 101).IsAlmostEqualTo(new XYZ(10, 20, 0)));
            // Note 102's body starts at its point x 6, so it moves 4.
            Assert.True(Coord(ui, 102).IsAlmostEqualTo(new XYZ(6 + 4, 10, 0)));
            // The note moved but its leader end did not.
            Assert.True(Get<TextNote>(ui, 101).GetLeaders()[0].End.IsAlmostEqualTo(new XYZ(0, 14, 0)));
            // The pinned note stays where it was and is listed as unsupported.
            Assert.True(Coord(ui, 107).IsAlmostEqualTo(new XYZ(3, 26, 0)));
            Assert.Contains("107 / Unsupported / Pinned annotation", shown);
            Assert.Contains("Finished: 2 aligned, 0 failed.", shown);
            Assert.Equal(new[] { "Annotation Align", "Annotation Align" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void PickedTagAlignsRightOnAnotherAnnotationsEdgeAndItsFreeLeaderEndStays()
        {
            UIApplication ui = Open();
            Run(ui, "mode=Right / Top;selection=Pick annotations;reference=Straight model edge;" + Align, "e:103", "e:106/1");

            // Right on the region's edge at x 34: the tag body x 14..16 moves 18, so the head goes
            // from 15 to 33.
            Assert.True(Get<IndependentTag>(ui, 103).TagHeadPosition.IsAlmostEqualTo(new XYZ(33, 6, 0)));
            // A free leader end keeps its place in the model.
            Assert.True(TagEnd(ui).IsAlmostEqualTo(new XYZ(12.5, 3.5, 0)));
        }

        [Fact]
        public void AnnotationsInAnAreaCentreOnAReferencePlane()
        {
            UIApplication ui = Open();
            string shown = Run(ui, "mode=Center;selection=Pick area;reference=Line / datum element;" + Align, "r:0,5,30,25", "e:303");

            // The area holds 101, 102 and 104; the pinned note is filtered out, the door tag's leader reaches outside.
            Assert.Contains("Finished: 3 aligned, 0 failed.", shown);
            // Centre on the plane at x 40: note 101's body centre is 4.5, so it moves 35.5 and its
            // point goes to 37.5.
            Assert.True(Coord(ui, 101).IsAlmostEqualTo(new XYZ(37.5, 20, 0)));
            // Note 102's body centre is 7.5, so it moves 32.5 and its point goes from 6 to 38.5.
            Assert.True(Coord(ui, 102).IsAlmostEqualTo(new XYZ(38.5, 10, 0)));
            // Room tag 104's body is centred on its point, so the head lands on x 40.
            Assert.True(Get<RoomTag>(ui, 104).TagHeadPosition.IsAlmostEqualTo(new XYZ(40, 14, 0)));
            // The door tag is left out, so it stays at 15.
            Assert.True(Get<IndependentTag>(ui, 103).TagHeadPosition.IsAlmostEqualTo(new XYZ(15, 6, 0)));
        }

        [Fact]
        public void SettingsAreSavedOnCloseAndReadBackByTheNextRun()
        {
            // This run only changes the three choices and closes without aligning.
            Run(Open(), "mode=Right / Top;selection=Pick annotations;reference=Straight model edge;close");
            AlignSettings saved = AlignSettings.Load();
            Assert.Equal(new[] { "Right / Top", "Pick annotations", "Straight model edge" }, new[] { saved.Mode, saved.Selection, saved.Reference });

            UIApplication ui = Open();
            // No mode steps are given, so the saved Right / Top, Pick annotations and Straight
            // model edge choices apply.
            Run(ui, Align, "e:102", "e:106/1");
            // Note 102's right edge at 9 goes to 34, so its point at 6 goes to 31.
            Assert.True(Coord(ui, 102).IsAlmostEqualTo(new XYZ(34 - 3, 10, 0)));
        }

        [Fact]
        public void EachSideTakesItsOwnEdgeOfTheBody()
        {
            Point2[] body = { new Point2(2, 0), new Point2(7, 1), new Point2(5, 3) };
            AlignLine grid = AlignLine.Through(new Point2(10, 5), new Point2(10, 0));
            // A line is the same whichever way its two points are given.
            Assert.True(grid.Same(AlignLine.Through(new Point2(10, 0), new Point2(10, 5))));
            // The body's left edge x 2 goes to the vertical line at 10, a shift of 8.
            Assert.Equal(8, grid.Shift(body, "Left / Bottom"), 9);
            // The centre (2 + 7) / 2 = 4.5 goes to 10, a shift of 5.5.
            Assert.Equal(5.5, grid.Shift(body, "Center"), 9);
            // The right edge x 7 goes to 10, a shift of 3.
            Assert.Equal(3, grid.Shift(body, "Right / Top"), 9);

            AlignLine level = AlignLine.Through(new Point2(0, 12), new Point2(5, 12));
            // On a horizontal line Left / Bottom means the lowest y, 0, which goes to 12.
            Assert.Equal(12, level.Shift(body, "Left / Bottom"), 9);
            // Right / Top means the highest y, 3, which goes to 12, a shift of 9.
            Assert.Equal(9, level.Shift(body, "Right / Top"), 9);
            // An unknown mode is refused.
            Assert.Throws<InvalidOperationException>(() => grid.Shift(body, "Middle"));
        }

        [Fact]
        public void LevelsAlignBottomInAnElevationAndGiveNoLineInAPlan()
        {
            UIApplication ui = Open();
            // In the plan a level gives no line to align to, and the window says so.
            string shown = Run(ui, "selection=Current selection;reference=Line / datum element;click=Pick reference;wait=Select annotations;close", "e:402");
            Assert.Contains("Reference has no usable line in this view.", shown);

            // Switches to the elevation, where the level runs horizontally at 12.
            ui.ActiveUIDocument.ActiveView = Get<View>(ui, 11);
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(111), new ElementId(112) });
            Run(ui, "mode=Left / Bottom;selection=Current selection;reference=Line / datum element;" + Align, "e:402");
            // A body is 1 ft high below its insertion point, so the bottom on 12 puts the point at 13.
            Assert.True(Coord(ui, 111).IsAlmostEqualTo(new XYZ(5, 0, 13)));
            // Each note moves by its own distance, 111 by 5 and 112 by 8, so both points end on
            // 13.
            Assert.True(Coord(ui, 112).IsAlmostEqualTo(new XYZ(12, 0, 13)));
        }

        [Fact]
        public void AnAttachedTagLeaderStillEndsAtItsElement()
        {
            UIApplication ui = Open("Attached");
            Run(ui, "mode=Left / Bottom;selection=Pick annotations;reference=Line / datum element;" + Align, "e:103", "e:303");

            IndependentTag tag = Get<IndependentTag>(ui, 103);
            // Left on the plane at x 40: the body x 14..16 moves 26, so the head goes from 15 to
            // 41.
            Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(41, 6, 0)));
            // An attached leader stays attached.
            Assert.Equal(LeaderEndCondition.Attached, tag.LeaderEndCondition);
            // The tag's box still reaches the door's point at (12, 3), so the leader still ends on
            // the door.
            Assert.True(tag.get_BoundingBox(null).Min.IsAlmostEqualTo(new XYZ(12, 3, 0)));
        }

        [Fact]
        public void ABodyThatMissesTheReferenceRollsBackWithItsReasonAndTheRestStays()
        {
            UIApplication ui = Open();
            // Tag 105's head, leader end and leader flag before the run.
            string before = JsonOf(ui, 105);
            string shown = Run(ui, "mode=Left / Bottom;selection=Pick annotations;reference=Line / datum element;" + Align, "e:104,105", "e:301");

            // A room tag's body measured without its leader sits on the tag's point, not where its head is drawn.
            Assert.Contains("105 / Failed / Body did not reach the selected reference within tolerance; item rolled back.", shown);
            Assert.Contains("Finished: 1 aligned, 1 failed.", shown);
            // Rolled back: tag 105 is exactly as it was.
            Assert.Equal(before, JsonOf(ui, 105));
            // Room tag 104's body x 19..21 has its left edge moved to 10, so its head goes from 20
            // to 11.
            Assert.True(Get<RoomTag>(ui, 104).TagHeadPosition.IsAlmostEqualTo(new XYZ(11, 14, 0)));
            // Only one transaction remains, so the rolled-back item left no undo entry.
            Assert.Equal(new[] { "Annotation Align" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void ACancelledPickKeepsTheAnnotationsAlreadyChosen()
        {
            UIApplication ui = Open();
            // No pick answers are queued, so the annotation pick is cancelled.
            string shown = Run(ui, "selection=Pick annotations;click=Select annotations;wait=Select annotations;close");
            Assert.Contains("Picking cancelled. Previous annotations/reference and original selection retained.", shown);
            // The annotations chosen from the starting selection are still listed.
            Assert.Contains("101 / Selected", shown);
            // Revit's selection is unchanged after the cancel.
            Assert.Equal(new long[] { 101, 102, 107 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
        }

        /// <summary>
        /// Joins tag head, leader end and leader flag into one string so the whole state can be
        /// compared before and after.
        /// </summary>
        private static string JsonOf(UIApplication ui, long id)
        {
            RoomTag t = Get<RoomTag>(ui, id);
            return t.TagHeadPosition + " " + t.LeaderEnd + " " + t.HasLeader;
        }
    }
}
