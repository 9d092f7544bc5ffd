/*
 * Exercises the room dimensioning command on a stub plan model, along with its geometry helpers.
 * Open loads the model, optionally with one text replacement that breaks something. Run queues
 * pick answers, runs the command and scripts its dialog, while a timer of its own catches and
 * closes the report window and leaves its text in the static Report. The asserts check the
 * dimensions created, the tags stored on them, the undo history and the newest JSON and HTML
 * reports. The last three tests call RoomGeometry directly with plain coordinates in feet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TestSupport;
using RevitHost;
using Xunit;
using Zalnetra.QuasaLin.JalveLioNative.RoomDimensions;

namespace RoomDimensions.Tests
{
    public class RoomDimensionsTests
    {
        // Plan Level 1 (1, cut 1200 mm up); walls 41 (south, door 51 at x 3.5..6.5), 42 (partition at
        // x 20..20.5), 43 (north, window 53 at x 23..27, sill 3 ft), 44 (west), 46 (east), all 0.5 ft
        // thick and 10 ft high. Room 101 Lobby (70) is x 0..20, y 0..15 and selected; 102 Store (71)
        // is x 20.5..30; 103 (72) is not placed. Dimension types: 60 linear, 61 angular.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/RoomDimensions.json"));
        private const string Lobby = "\"Number\": \"101\", \"Category\": \"OST_Rooms\", \"LevelId\": 2";
        private const string EastSide = "{ \"ElementId\": 42, \"Curve\": { \"$type\": \"Line\", \"Points\": [[20, 0, 0], [20, 15, 0]] } }";
        private static string Reports => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Design", "RoomDimensions", "Reports");

        // Each run starts from the dialog's defaults (its choices are kept in the registry).
        public RoomDimensionsTests() { Host.Open("{}"); Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZALNETRA\ZENTANOR\RoomDimensions", false); }

        /// <summary>
        /// When from is given it must match the model text, or the model loads unchanged.
        /// </summary>
        private static UIApplication Open(string from = null, string to = null) => Host.Open(from == null ? Model : Model.Replace(from, to));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>
        /// Runs the command wrapper 042 names with the dialog answered. The progress window may come and
        /// go between two looks of the host's script, so the report is read and closed by a timer of the
        /// test's own instead of by a step.
        /// </summary>
        private static Result Run(UIApplication ui, string dialog, params string[] picks)
        {
            // Queued before the command starts, so each pick prompt it raises takes the next
            // answer.
            PickAnswers.Enqueue(picks);
            Result result = Result.Failed;
            // Cleared so that a report from an earlier test can't satisfy these asserts; it stays
            // null if no report window appears.
            Report = null;
            Host.Run(() => { string message = ""; result = new RoomDimensionsNativeCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); },
                (Action<Form>)(form => { CloseReport(); FormScript.Apply(form, dialog); }));
            return result;
        }

        private static void CloseReport()
        {
            // A Forms timer ticks on the UI thread every 50 ms, so the report is caught between
            // the host's own steps.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form report = Application.OpenForms.OfType<RoomDimensionReportForm>().FirstOrDefault(f => f.Visible);
                if (report == null) return;
                // Disposed on the first hit, so the report is captured only once.
                timer.Dispose();
                // Look, when set, can inspect or change the report before its text is taken.
                Look?.Invoke(report);
                Report = FormScript.Describe(report);
                report.Close();
            };
            timer.Start();
        }

        /// <summary>
        /// Static so that the timer's handler and the test share them; the tests reset both
        /// themselves.
        /// </summary>
        private static string Report;
        private static Action<Form> Look;
        /// <summary>
        /// Reads the JSON report whose path sorts last in the folder.
        /// </summary>
        private static JObject LastJson => JObject.Parse(File.ReadAllText(Directory.GetFiles(Reports, "*.json").OrderBy(f => f).Last()));

        private static List<Dimension> Dimensions(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();
        private static string Tag(Dimension d, string field) { Schema s = Schema.Lookup(new Guid("e5b541f5-3a13-4b6c-b4f4-1c2c4d7863ea")); return d.GetEntity(s).Get<string>(s.GetField(field)); }
        /// <summary>
        /// Revit lengths are in feet, and times 304.8 gives mm rounded to 0.1. For example, the
        /// door side's 3.5, 3 and 13.5 ft read 1066.8 + 914.4 + 4114.8. A dimension without
        /// segments gives its single value.
        /// </summary>
        private static string Measured(Dimension d) => string.Join(" + ", d.NumberOfSegments > 0 ? d.Segments.Select(s => Math.Round(s.Value.Value * 304.8, 1)) : new[] { Math.Round(d.Value.Value * 304.8, 1) });

        [Fact]
        public void AnalyseOnlyReportsEachSideWithTheDoorAsAnOpeningAndChangesNothing()
        {
            UIApplication ui = Open();
            Assert.Equal(Result.Succeeded, Run(ui, "click=Analyze only"));

            Assert.Empty(Dimensions(ui));
            Assert.Empty(Doc(ui).UndoHistory);
            Assert.Contains("Analyzed 1 rooms | 0 dimensions | 101 | Lobby / analyzed / 0", Report);
            // Side 1 is the 20 ft south side: 3.5 ft to the door, the 3 ft door, then 13.5 ft.
            Assert.Contains("loop1-side1 | 6096.000 mm | 1066.800 + 914.400 + 4114.800 mm", Report);
            JObject json = LastJson;
            Assert.Equal("analyze", (string)json["mode"]);
            Assert.Equal("1 rooms analyzed; 0 unsupported/failed. No model changes.", (string)json["summary"]);
            // Only side 1 is split; the others are single lengths of 15, 20 and 15 ft.
            Assert.Equal(new[] { "1066.8 914.4 4114.8", "4572", "6096", "4572" }, json["rooms"][0]["sides"].Select(s => string.Join(" ", s["segments_mm"].Select(v => (double)v))));
            // The HTML report sits beside the JSON one, under the same name.
            Assert.Contains("<h2>101 <small>Lobby</small></h2>", File.ReadAllText(Path.ChangeExtension(Directory.GetFiles(Reports, "*.json").OrderBy(f => f).Last(), ".html")));
        }

        [Fact]
        public void CreateChainsTheDoorSideTagsEachDimensionForTheRoomAndSelectsThem()
        {
            UIApplication ui = Open();
            Assert.Equal(Result.Succeeded, Run(ui, "click=Create Dimensions"));

            List<Dimension> dimensions = Dimensions(ui);
            // Side 1 has the door chain 150 mm in and its overall 250 mm further; the others one overall each.
            Assert.Equal(new[] { "1066.8 + 914.4 + 4114.8 loop1-side1 details", "6096 loop1-side1 overall", "4572 loop1-side2 overall", "6096 loop1-side3 overall", "4572 loop1-side4 overall" },
                dimensions.Select(d => Measured(d) + " " + Tag(d, "SideKey") + " " + Tag(d, "Role")));
            // Evaluate(0, true) is the start of each dimension line; its Y in mm is the line's
            // distance from the side at y = 0.
            Assert.Equal(new[] { 150.0, 400.0 }, dimensions.Take(2).Select(d => Math.Round(d.Curve.Evaluate(0, true).Y * 304.8, 1)));
            Assert.All(dimensions, d => Assert.Equal(Doc(ui).GetElement(new ElementId(70)).UniqueId, Tag(d, "RoomUid")));
            // All five dimensions come from one transaction, so there is one undo entry.
            Assert.Equal(new[] { "ZENTANOR | Room Dimensions" }, Doc(ui).UndoHistory);
            // The new dimensions are left selected, in the order they were created.
            Assert.Equal(dimensions.Select(d => d.Id), ui.ActiveUIDocument.Selection.GetElementIds());
            Assert.Contains("Created 1 rooms | 5 dimensions", Report);
            Assert.Equal("5 dimensions created in 1 rooms; 0 unsupported/failed. One Undo reverses this run.", (string)LastJson["summary"]);
        }

        [Theory]
        [InlineData("Rooms to dimension=Choose rooms from target plan list;Choose rooms from the target plan=102 | Store", "", "71")]
        [InlineData("Rooms to dimension=Pick rooms in current plan", "e:71,72", "71")]
        [InlineData("Rooms to dimension=Pick rooms in current plan", "e:70,71", "70 71")]
        public void ListedOrPickedRoomsAreDimensionedAndUnplacedOnesCannotBePicked(string scope, string pick, string rooms)
        {
            UIApplication ui = Open();
            Run(ui, scope + ";click=Create Dimensions", pick);
            // Rooms are read back from the RoomUid tag. Picking 72, which is not placed, adds
            // nothing, so only 71 gets dimensions.
            Assert.Equal(rooms, string.Join(" ", Dimensions(ui).Select(d => Doc(ui).GetElement(Tag(d, "RoomUid")).Id).Distinct()));
        }

        [Theory]
        [InlineData("Replace only dimensions created by this tool", 2, "created / 5")]
        [InlineData("Skip rooms with existing tool dimensions", 1, "skipped / 0 / Existing tool dimensions were retained.")]
        public void ASecondRunReplacesOrKeepsTheToolsOwnDimensions(string mode, int steps, string row)
        {
            UIApplication ui = Open();
            Run(ui, "click=Create Dimensions");
            List<Dimension> first = Dimensions(ui);
            // The first run selected its dimensions, so the room is taken from the list.
            Run(ui, "Rooms to dimension=Choose rooms from target plan list;Choose rooms from the target plan=101 | Lobby;When running again=" + mode + ";click=Create Dimensions");

            Assert.Equal(5, Dimensions(ui).Count);
            // Skip leaves the first run's dimensions valid and commits nothing more. Replace
            // deletes them, so they become invalid objects, and its run adds a second undo entry.
            Assert.All(first, d => Assert.Equal(steps == 1, d.IsValidObject));
            Assert.Equal(steps, Doc(ui).UndoHistory.Count);
            Assert.Contains("101 | Lobby / " + row, Report);
        }

        [Fact]
        public void AfterASortTheSelectedRowShowsItsOwnRoomsDetails()
        {
            UIApplication ui = Open();
            string row = null, details = null;
            Look = report =>
            {
                DataGridView table = (DataGridView)FormScript.Find(report, "table");
                // Sorting descending puts 102 | Store first, so the details must follow the
                // selected row, not its old index.
                table.Sort(table.Columns[0], System.ComponentModel.ListSortDirection.Descending);
                table.Rows[0].Selected = true;
                row = (string)table.Rows[0].Cells[0].Value;
                details = FormScript.Find(report, "details").Text;
            };
            try { Run(ui, "Rooms to dimension=Pick rooms in current plan;click=Analyze only", "e:70,71"); }
            finally { Look = null; }
            Assert.Equal("102 | Store", row);
            // Store spans 9.5 ft on its north side: 2.5 ft to the window, the 4 ft window, then 3
            // ft, which is 762 + 1219.2 + 914.4 mm.
            Assert.Contains("762.000 + 1219.200 + 914.400 mm", details);
            Assert.DoesNotContain("1066.800", details);
        }

        [Theory]
        [InlineData(Lobby, "\"Number\": \"101\", \"Category\": \"OST_Rooms\", \"LevelId\": 9", "Room level or phase does not match the target plan.")]
        [InlineData(EastSide, "{ \"ElementId\": 42, \"Curve\": { \"$type\": \"Arc\", \"Center\": [20, 7.5, 0], \"Radius\": 7.5, \"XDirection\": [0, -1, 0], \"YDirection\": [1, 0, 0], \"StartAngle\": 0, \"EndAngle\": 3.141592653589793 } }",
            "Curved room boundary is not supported by this build.")]
        [InlineData("\"$type\": \"Wall\", \"Id\": 44", "\"$type\": \"Element\", \"Id\": 44", "loop1-side4: No room-facing physical finish plane in the boundary search strip.")]
        public void ARoomThatCannotBeMeasuredIsReportedAsFailedAndLeftAlone(string from, string to, string message)
        {
            // Each case breaks the lobby one way: a level the plan isn't on, an arc for its east
            // side, or wall 44 made a plain element with no finish face.
            UIApplication ui = Open(from, to);
            Assert.Equal(Result.Succeeded, Run(ui, "click=Create Dimensions"));
            Assert.Empty(Dimensions(ui));
            // A room that fails leaves no undo entry, yet the command still reports success.
            Assert.Empty(Doc(ui).UndoHistory);
            Assert.Contains("101 | Lobby / failed / 0 / " + message, Report);
            Assert.EndsWith("1 unsupported/failed. No dimensions created; no committed model changes.", (string)LastJson["summary"]);
        }

        [Fact]
        public void OffsetsOutOfOrderKeepTheDialogOpenWithTheReason()
        {
            UIApplication ui = Open();
            Result result = Result.Succeeded;
            Host.Run(() => { string m = ""; result = new RoomDimensionsNativeCommand().Execute(new ExternalCommandData(ui), ref m, new ElementSet()); },
                "Text toward wall=100;click=Create Dimensions;show;click=Cancel");
            Assert.Equal(Result.Cancelled, result);
            Assert.Contains("The text-toward-wall distance must be at least the text-away distance.", Host.Closed.Single());
        }

        /// <summary>
        /// One boundary piece in feet, owned by a single element id.
        /// </summary>
        private static RoomEdge Edge(double x0, double y0, double x1, double y1, long source) => new RoomEdge(new Point2(x0, y0), new Point2(x1, y1), new[] { source });

        [Fact]
        public void BoundaryPiecesOnOneLineBecomeOneSideWithEveryOwnerAndCrossingSidesAreRefused()
        {
            // The south side comes in two pieces (owners 1 and 2) and the loop's seam splits the west side (5, 6).
            List<RoomEdge> sides = RoomGeometry.MergeCollinear(new[] { Edge(0, 5, 0, 0, 5), Edge(0, 0, 10, 0, 1), Edge(10, 0, 20, 0, 2), Edge(20, 0, 20, 15, 3), Edge(20, 15, 0, 15, 4), Edge(0, 15, 0, 5, 6) }, 1e-4, 1e-6);
            Assert.Equal(new[] { "0,15>0,0 6 5", "0,0>20,0 1 2", "20,0>20,15 3", "20,15>0,15 4" }, sides.Select(e => e.Start.X + "," + e.Start.Y + ">" + e.End.X + "," + e.End.Y + " " + string.Join(" ", e.Sources)));
            Assert.Equal(4, RoomGeometry.ValidateStraightLoop(sides, 1e-4, 1e-7).Count(t => t.Orthogonal));

            // The three sides end at (1, 10), not at the start (0, 0), so the loop doesn't close.
            Exception open = Assert.Throws<ArgumentException>(() => RoomGeometry.MergeCollinear(new[] { Edge(0, 0, 10, 0, 1), Edge(10, 0, 10, 10, 2), Edge(10, 10, 1, 10, 3) }, 1e-4, 1e-6));
            Assert.Equal("Room boundary is not a closed polygon.", open.Message);
            // Sides 1 and 3 are the square's two diagonals and cross at (5, 5).
            Exception bowTie = Assert.Throws<ArgumentException>(() => RoomGeometry.ValidateStraightLoop(new[] { Edge(0, 0, 10, 10, 1), Edge(10, 10, 10, 0, 2), Edge(10, 0, 0, 10, 3), Edge(0, 10, 0, 0, 4) }, 1e-4, 1e-7));
            Assert.Equal("Room boundary intersects itself between sides 1 and 3.", bowTie.Message);
        }

        [Theory]
        [InlineData(10, "3-5", "0 3 5 10")]
        [InlineData(10, "0-2,7-10", "0 2 7 10")]
        [InlineData(10, "2-4,4.00001-6", "0 2 4 6 10")]
        [InlineData(10, "", "0 10")]
        public void OpeningsSplitASideIntoChainPositionsFromEndToEnd(double total, string gaps, string positions)
        {
            List<Interval> openings = gaps.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(g => g.Split('-')).Select(g => new Interval(double.Parse(g[0]), double.Parse(g[1]))).ToList();
            // Positions run from 0 to the side's length, with each opening's ends in between. Ends
            // within 1e-3 of each other merge, so 4 and 4.00001 become one position. An opening
            // touching 0 or the far end adds no extra position.
            Assert.Equal(positions, string.Join(" ", RoomGeometry.ChainPositions(total, openings, 1e-3)));
        }
    }
}
