/*
 * Tests the dimension cleaner on an inline JSON model whose dimensions 50 to 57 are built by Dim
 * and spliced into DIMS by Open. Most tests run ZeroDimensionCommand through Host.Run with the
 * steps built by Answer, sometimes preceded by gap and offset settings. They then check segment
 * values, text positions, the single undo step, the summary message and the saved options. A chain
 * that loses a zero segment is replaced, so afterwards it is found as a new dimension rather than
 * by its old id. ZeroSegmentPlan and TextClashPlanner are also called directly with plain numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.ZeroDimensionCleaner;

namespace DimensionCleaner.Tests
{
    public class DimensionCleanerTests
    {
        // Plan 30 at 1:100, dimension type 10 (2.5 mm text). Every reference names element 40 and a point on its geometry.
        // 50: 10 ft | 0 | 10 ft, first text moved and prefixed, third with text above. 51: 0.3 | 0.3 | 9.4 ft (crowded texts).
        // 52: like 50 with a locked segment. 53: angular with a zero angle. 54: one zero segment. 55: equalized with a zero.
        // 56: every segment zero. 57: 0.005 mm | 1 ft | 0.02 mm | 1 ft.
        private const string Model = @"{ ""ActiveViewId"": 30, ""IsReadOnly"": READONLY, ""Selection"": [SELECTION], ""Elements"": [
  { ""$type"": ""DimensionType"", ""Id"": 10, ""Name"": ""Linear"", ""Category"": ""OST_Dimensions"", ""Parameters"": [ { ""BuiltIn"": ""TEXT_SIZE"", ""Value"": 0.0082021 } ] },
  { ""$type"": ""ViewPlan"", ""Id"": 30, ""Name"": ""Level 1"", ""Scale"": 100 },
  { ""$type"": ""Element"", ""Id"": 40, ""Category"": ""OST_Grids"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
  DIMS ] }";
        /// <summary>
        /// Dimension 53 is written out in full as an arc with three references, and 55 gets
        /// AreSegmentsEqual spliced in before its owner view key. Dimension 57 is formatted
        /// invariantly, so its tiny offsets of 0.005 and 0.02 mm in feet keep a point as the
        /// decimal separator.
        /// </summary>
        private static readonly string[] Dims =
        {
            Dim(50, "[0,5,0]", "[0,0,0] [10,0,0] [10,0,0] [20,0,0]", @"[ { ""Prefix"": ""A="", ""TextPosition"": [5, 7, 0] }, {}, { ""Above"": ""typ."" } ]"),
            Dim(51, "[30,5,0]", "[30,0,0] [30.3,0,0] [30.6,0,0] [40,0,0]"),
            Dim(52, "[0,-5,0]", "[0,0,0] [5,0,0] [5,0,0] [10,0,0]", @"[ { ""Locked"": true } ]"),
            @"{ ""$type"": ""Dimension"", ""Id"": 53, ""Category"": ""OST_Dimensions"", ""TypeId"": 10, ""OwnerViewId"": 30, ""Curve"": { ""$type"": ""Arc"", ""Center"": [0, -20, 0], ""Radius"": 3 },
                ""References"": [ { ""ElementId"": 40, ""Point"": [5, -20, 0] }, { ""ElementId"": 40, ""Point"": [6, -20, 0] }, { ""ElementId"": 40, ""Point"": [0, -15, 0] } ] }",
            Dim(54, "[50,-5,0]", "[50,0,0] [50,0,0]"),
            Dim(55, "[0,-10,0]", "[0,0,0] [0,0,0] [10,0,0]").Replace("\"OwnerViewId\"", "\"AreSegmentsEqual\": true, \"OwnerViewId\""),
            Dim(56, "[0,-15,0]", "[5,0,0] [5,0,0] [5,0,0]"),
            Dim(57, "[60,-5,0]", FormattableString.Invariant($"[60,0,0] [{60 + 0.005 / 304.8},0,0] [61,0,0] [{61 + 0.02 / 304.8},0,0] [62,0,0]")),
        };

        /// <summary>
        /// Each space-separated point becomes a reference to element 40 on a line along x, so n
        /// points make n - 1 segments; for example, 50's four points give 10, 0 and 10 ft.
        /// </summary>
        private static string Dim(int id, string origin, string points, string segments = "[]")
            => "{ \"$type\": \"Dimension\", \"Id\": " + id + ", \"Category\": \"OST_Dimensions\", \"TypeId\": 10, \"OwnerViewId\": 30, \"Curve\": { \"$type\": \"Line\", \"Origin\": " + origin + ", \"Direction\": [1, 0, 0] }, "
               + "\"References\": [" + string.Join(", ", points.Split(' ').Select(p => "{ \"ElementId\": 40, \"Point\": " + p + " }")) + "], \"Segments\": " + segments + " }";

        private static UIApplication Open(string selection = "", bool readOnly = false)
            => Host.Open(Model.Replace("SELECTION", selection).Replace("READONLY", readOnly ? "true" : "false").Replace("DIMS", string.Join(",\n", Dims)));

        /// <summary>
        /// Selection holds the scope choice by its window label, such as "Use preselected chains
        /// (2)".
        /// </summary>
        private static string Answer(string action, string scope) => "action=" + action + ";Selection=" + scope + ";click=Clean";
        private static Dimension Dimension(UIApplication ui, long id) => ui.ActiveUIDocument.Document.GetElement(new ElementId(id)) as Dimension;
        private static IList<Dimension> Dimensions(UIApplication ui) => new FilteredElementCollector(ui.ActiveUIDocument.Document).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
        /// <summary>
        /// Rounds to six places so that near values compare exactly; a segment without a value
        /// throws here.
        /// </summary>
        private static double[] Values(Dimension d) => d.Segments.Cast<DimensionSegment>().Select(s => Math.Round(s.Value.Value, 6)).ToArray();
        private static IList<string> Undo(UIApplication ui) => ui.ActiveUIDocument.Document.UndoHistory;

        [Fact]
        public void PreselectedChainsLoseTheirZeroSegmentsAndKeepTheirTexts()
        {
            UIApplication ui = Open("50, 51");
            var shown = Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), Answer("Remove zero segments", "Use preselected chains (2)"), "close");

            Assert.Null(Dimension(ui, 50));
            // The rebuilt chain is taken as the only dimension whose id is above 57, the highest
            // id in the stub.
            Dimension rebuilt = Dimensions(ui).Single(d => d.Id.Value > 57);
            Assert.Equal(new[] { 10.0, 10.0 }, Values(rebuilt));
            Assert.Equal("A=", rebuilt.Segments[0].Prefix);
            Assert.True(rebuilt.Segments[0].TextPosition.IsAlmostEqualTo(new XYZ(5, 7, 0)));
            // "typ." was on the third segment; once the zero middle segment is removed, it belongs
            // to the second.
            Assert.Equal("typ.", rebuilt.Segments[1].Above);
            // The 0.3 ft segments of 51 are not zero, so that chain keeps its three segments.
            Assert.Equal(3, Dimension(ui, 51).Segments.Size);
            Assert.Equal(new[] { "ZENTANOR Dimension Cleaner" }, Undo(ui));
            Assert.Contains("1 zero segment(s) removed across 1 changed chain(s)", shown[1]);
        }

        [Fact]
        public void PickedOrWindowSelectedChainsAreTheOnesCleanedAndOnlyInAnEditableDocument()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("e:51,53");
            Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), Answer("Resolve text clashes", "Pick dimension chains"), "close");
            // Resolving clashes on 51 moves its first text left of the chain's start at x 30.
            Assert.True(Dimension(ui, 51).Segments[0].TextPosition.X < 30);
            Assert.Equal(new[] { "ZENTANOR Dimension Cleaner" }, Undo(ui));

            ui = Open();
            // The window selection is the rectangle from (-1, -1) to (21, 8).
            PickAnswers.Enqueue("r:-1,-1,21,8");
            var shown = Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), Answer("Do both", "Window-select dimension chains"), "close");
            Assert.Null(Dimension(ui, 50));
            // 52 still has three segments, and the summary counts a single changed chain.
            Assert.Equal(3, Dimension(ui, 52).Segments.Size);
            Assert.Contains("across 1 changed chain(s)", shown[1]);

            ui = Open("50", readOnly: true);
            // Only a close step is scripted; the single message refuses the read-only project.
            shown = Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), "close");
            Assert.Contains("Editable project view required", Assert.Single(shown));
        }

        [Fact]
        public void ClashingTextsAreMovedApartByTheGapAndLiftedByTheOffset()
        {
            UIApplication ui = Open("51");
            var shown = Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), "gap=2;offset=3;" + Answer("Resolve text clashes", "Use preselected chains (1)"), "close");

            DimensionSegmentArray segments = Dimension(ui, 51).Segments;
            XYZ left = segments[0].TextPosition, right = segments[1].TextPosition;
            Assert.True(left.X < 30 && right.X > 30.6);
            // The lift is the offset plus half the 2.5 mm text height, converted to feet at 1:100:
            // (3 + 1.25) / 304.8 * 100 = 1.3944, so both clashing texts end at y 6.3944.
            double lift = (3 + 2.5 / 2) / 304.8 * 100;
            Assert.Equal(5 + lift, left.Y, 6);
            Assert.Equal(5 + lift, right.Y, 6);
            // The two texts end more than the 2 mm gap apart on the sheet, which is 0.6562 ft.
            Assert.True(right.X - left.X > 2 / 304.8 * 100);
            // The third text sits at its segment's middle, x 35.3, and 2.25 mm up: 5 + 0.7382 =
            // 5.7382.
            Assert.True(segments[2].TextPosition.IsAlmostEqualTo(new XYZ(35.3, 5 + (1.25 + 1) / 304.8 * 100, 0), 1e-6));
            Assert.Contains("2 colliding value(s) arranged across 1 changed chain(s)", shown[1]);
            Assert.Equal(new[] { "ZENTANOR Dimension Cleaner" }, Undo(ui));
        }

        [Fact]
        public void BothAtOnceMakeOneUndoStepThenTheSummaryAndTheChoicesAreReadBack()
        {
            UIApplication ui = Open("50, 51, 52");
            string message = "";
            Result result = Result.Failed;
            // Execute is called directly with a command data wrapper, so its Result can be
            // checked.
            var shown = Host.Run(() => result = new ZeroDimensionCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()),
                "gap=1.5;offset=2.25;" + Answer("Do both", "Use preselected chains (3)"), "close");

            Assert.Equal(Result.Succeeded, result);
            Assert.Equal(new[] { "ZENTANOR Dimension Cleaner" }, Undo(ui));
            // Both actions are reported in one sentence, from one undo step.
            Assert.Contains("1 zero segment(s) removed; 2 colliding value(s) arranged across 2 changed chain(s).", shown[1]);
            Assert.Contains("52: A locked dimension segment was left unchanged.", shown[1]);
            // Options read back with argument 3 hold the action, scope, gap and offset chosen in
            // this run.
            using (ZeroDimensionOptions options = new ZeroDimensionOptions(3))
            {
                Assert.Equal(DimensionCleanAction.Both, options.Action);
                Assert.Equal(DimensionCleanScope.Preselected, options.Scope);
                Assert.Equal(1.5, options.GapMillimetres);
                Assert.Equal(2.25, options.OffsetMillimetres);
            }
        }

        [Fact]
        public void OnlyStraightChainsThatAreNotEqualizedLockedOrAllZeroAreRebuilt()
        {
            UIApplication ui = Open("50, 52, 53, 54, 55, 56");
            var shown = Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), Answer("Remove zero segments", "Use preselected chains (4)"), "close");

            Assert.Null(Dimension(ui, 50));
            // Locked, equalized and all-zero chains are each reported by id and left as they were,
            // while the angular 53 is not mentioned at all.
            Assert.Contains("52: A locked dimension segment was left unchanged.", shown[1]);
            Assert.Contains("55: Equalized dimension chains are not changed.", shown[1]);
            Assert.Contains("56: Every segment is zero; the chain was left unchanged.", shown[1]);
            Assert.DoesNotContain("53", shown[1]);
            // 56 keeps its two zero segments.
            Assert.Equal(new[] { 0.0, 0.0 }, Values(Dimension(ui, 56)));
            // The stub has eight dimensions; 50 is replaced by one rebuilt chain and no other is
            // removed, so the count stays at eight.
            Assert.Equal(8, Dimensions(ui).Count);
        }

        [Fact]
        public void ZeroMeansAtMostOneHundredthOfAMillimetreAndAnUnknownValueIsKept()
        {
            UIApplication ui = Open("57");
            Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), Answer("Remove zero segments", "Use preselected chains (1)"), "close");

            Dimension rebuilt = Dimensions(ui).Single(d => d.Id.Value > 57);
            // The points are 60, 60 + 0.005 mm, 61, 61 + 0.02 mm and 62. The 0.005 mm segment is
            // dropped along with its inner reference, so the first segment becomes 60 to 61 = 1
            // ft. The 0.02 mm segment is above one hundredth of a millimetre and stays, which
            // leaves 1 ft minus 0.02 mm for the last segment.
            Assert.Equal(new[] { 1.0, Math.Round(0.02 / 304.8, 6), Math.Round(1 - 0.02 / 304.8, 6) }, Values(rebuilt));
            // The threshold is inclusive: 0.001 is dropped, 0.0011 is kept, and a null value at
            // index 0 is kept.
            Assert.Equal(new[] { 0, 2 }, ZeroSegmentPlan.KeptSegmentIndices(new double?[] { null, 0.001, 0.0011 }, 0.001));
        }

        [Fact]
        public void CrowdedLabelsAlternateLeftAndRightClearOfTheClusterAndLabelsAGapApartStay()
        {
            var moves = TextClashPlanner.Plan(new[]
            {
                new ClashTextInput { Index = 0, Origin = 1, Center = 1, HalfWidth = 1 },
                new ClashTextInput { Index = 1, Origin = 0, Center = 0, HalfWidth = 1 },
                new ClashTextInput { Index = 2, Origin = 10, Center = 10, HalfWidth = 1 },
            }, 0.5);
            // Labels 0 and 1 overlap and together cover -1 to 2. Label 1 goes left to -2.5,
            // leaving its edge at -1.5, a 0.5 gap clear of -1; label 0 goes right to 3.5, leaving
            // its edge at 2.5, a gap clear of 2. Label 2 at 10 is already clear and gets no move.
            Assert.Equal(new[] { "1:-2.5", "0:3.5" }, moves.Select(m => m.Index + ":" + m.TargetCenter));

            // Eight crowded labels placed once are clear: planning their new places moves nothing.
            var crowded = Enumerable.Range(0, 8).Select(i => new ClashTextInput { Index = i, Origin = 0.3 * i, Center = 0.3 * i + 0.15, HalfWidth = 0.7 }).ToList();
            // Eight labels 1.4 wide and 0.3 apart all overlap, so every one of them gets a target.
            var placed = TextClashPlanner.Plan(crowded, 0.33).ToDictionary(m => m.Index, m => m.TargetCenter);
            Assert.Equal(8, placed.Count);
            // Planning again from those targets returns no moves, so the placed labels are already
            // a gap apart.
            Assert.Empty(TextClashPlanner.Plan(crowded.Select(c => new ClashTextInput { Index = c.Index, Origin = c.Origin, Center = placed[c.Index], HalfWidth = c.HalfWidth }).ToList(), 0.33));

            // A negative gap is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => TextClashPlanner.Plan(crowded, -1));
        }

        [Fact]
        public void TextBelowTheLineStaysBelowAndTextFurtherOutKeepsItsDistance()
        {
            UIApplication ui = Open("51");
            DimensionSegmentArray segments = Dimension(ui, 51).Segments;
            // The texts are moved in the test's own transaction before the command runs.
            using (Transaction t = new Transaction(ui.ActiveUIDocument.Document, "Move texts"))
            {
                t.Start();
                // Segment 0's text goes below the line at y 5, and segment 1's goes far above it,
                // to y 8.
                segments[0].TextPosition = new XYZ(30.15, 4.5, 0);
                segments[1].TextPosition = new XYZ(30.45, 8, 0);
                t.Commit();
            }
            Host.Run(() => ZeroDimensionCommand.RunFromPyRevit(ui), "offset=2;" + Answer("Resolve text clashes", "Use preselected chains (1)"), "close");

            // Text below the line stays below it: with an offset of 2, the new y is 5 - (2 + 1.25)
            // / 304.8 * 100 = 3.9337.
            Assert.Equal(5 - (2 + 1.25) / 304.8 * 100, segments[0].TextPosition.Y, 6);
            // At y 8 the text is already further out than the offset would place it, so it is not
            // pulled in.
            Assert.Equal(8, segments[1].TextPosition.Y, 6);
        }
    }
}
