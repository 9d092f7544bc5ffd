/*
 * Exercises the group exclusions tool end to end and checks its matcher and CSV writer alone. The
 * end-to-end tests load a JSON-described model through Host with a chosen selection, queue replies
 * for any picking prompt in PickAnswers, and run Entry.Execute modelessly. While the window is
 * open, they drive the ReportForm with FormScript scripts and read its grid rows, details and
 * status before closing it. They then assert that the document kept no change: its undo history,
 * group count and element count stay as they were. The unit tests call ExclusionMatcher.Compare on
 * hand-built Member shapes, RevitService.Scan directly, and ReportCsv.Write on a ScanReport built
 * in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using View = Autodesk.Revit.DB.View;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.GroupExclusions;

namespace GroupExclusions.Tests
{
    public class GroupExclusionsTests
    {
        // The sample model: group type 50 defines desks at (2,0) and (6,0), a chair at (2,2), a cabinet
        // at (8,3) and a partition; group 30 (at the origin) lacks the chair, group 31 (at (30,10),
        // turned a quarter) lacks the desk at (6,0). Views: plan 1 (Level 1, active), plan 4 (Level 2), 3D 5.
        private static readonly string Sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/GroupExclusions.json"));

        /// <summary>
        /// xUnit builds a new instance for every test, so the saved settings file is deleted before
        /// each one and no choice saved by an earlier test carries over.
        /// </summary>
        public GroupExclusionsTests()
        {
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNETRA", "GroupExclusions", "settings.xml"));
        }

        /// <summary>
        /// The selection is swapped in by replacing the exact text "\"Selection\": [30, 31]", so
        /// any JSON passed in must contain it for the swap to apply. Passing "" gives an empty
        /// selection, which sends the tool to its other scopes.
        /// </summary>
        private static UIApplication Open(string selection = "30, 31", string json = null) => Host.Open((json ?? Sample).Replace("\"Selection\": [30, 31]", "\"Selection\": [" + selection + "]"));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static View ViewOf(UIApplication ui, int id) => (View)Doc(ui).GetElement(new ElementId(id));

        /// <summary>Runs the tool as its entry does, keeping Revit idling until the window closes.</summary>
        private static void Run(UIApplication ui, params object[] steps) => Host.RunModeless(ui, () => Entry.Execute(ui), steps);

        /// <summary>
        /// Each element row becomes "column 0/column 2" and skips the middle column; for example,
        /// the chair row reads "Furniture/Task Chair".
        /// </summary>
        private static List<string> Rows(Form form) => ((ReportForm)form).Elements.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "/" + r.Cells[2].Value).ToList();
        /// <summary>
        /// Finds the details row whose second column equals the property label and returns its
        /// third column, or null when no row has that label.
        /// </summary>
        private static string Detail(Form form, string property) => ((ReportForm)form).Details.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells[1].Value == property).Select(r => (string)r.Cells[2].Value).FirstOrDefault();

        /// <summary>Answers the window with a script, reads it, then closes it.</summary>
        private static Action<Form> Answer(string script, Action<ReportForm> read) => form =>
        {
            // The script runs first so that its waits let the analysis finish before the reader
            // looks at the form.
            FormScript.Apply(form, script);
            read((ReportForm)form);
            // Closing the window is what ends the modeless run; the check skips a form that the
            // script already disposed.
            if (!form.IsDisposed) form.Close();
        };

        /// <summary>
        /// With 30 and 31 preselected, the analysis starts as soon as the window opens. Group 30
        /// lacks the chair and group 31 lacks the desk at (6,0), so the chair row comes first and
        /// then a desk of type 1600 x 800. The details shown are the chair's, at (2,2,0), which is
        /// its point in the group type because group 30 sits at the origin.
        /// </summary>
        [Fact]
        public void CurrentSelectionIsInspectedOnOpeningThroughATemporaryCopyThatIsRolledBack()
        {
            UIApplication ui = Open();
            // The count is taken before the run so the test can show that the temporary reference
            // copy left no element behind.
            int before = new FilteredElementCollector(Doc(ui)).Count();
            List<string> rows = null; string status = null, position = null, source = null;
            Run(ui, Answer("wait=Inspect", f => { rows = Rows(f); status = f.Status.Text; position = Detail(f, "Internal X / Y / Z (ft)"); source = Detail(f, "Property source"); }));

            Assert.Equal(new[] { "Furniture/Task Chair", "Furniture/1600 x 800" }, rows);
            Assert.Equal("2 excluded elements | Analysis complete", status);
            Assert.Equal("2, 2, 0", position);
            Assert.Equal("Group definition; temporary reference rolled back", source);
            // The rollback must leave no undo entry, no extra group and no stray element, and the
            // entry must report itself quiescent once the window has closed.
            Assert.Empty(Doc(ui).UndoHistory);
            Assert.Equal(2, new FilteredElementCollector(Doc(ui)).OfClass(typeof(Group)).Count());
            Assert.Equal(before, new FilteredElementCollector(Doc(ui)).Count());
            Assert.True(Entry.IsQuiescent());
        }

        /// <summary>
        /// Both ways of choosing reach group 31 alone. The rectangle from (20,5) to (40,25) holds
        /// its origin (30,10) but not group 30 at the origin. The desk at (6,0), turned a quarter,
        /// goes to (0,6), and adding (30,10) gives the expected 30, 16, 0.
        /// </summary>
        [Theory]
        [InlineData("Pick groups", "e:31")]
        [InlineData("Window selection", "r:20,5,40,25")]
        public void PickedOrFramedGroupsAreInspected(string scope, string pick)
        {
            UIApplication ui = Open("");
            PickAnswers.Enqueue(pick);
            List<string> rows = null; string position = null;
            Run(ui, Answer("Scope=" + scope + ";click=Inspect;wait=Inspect", f => { rows = Rows(f); position = Detail(f, "Internal X / Y / Z (ft)"); }));
            Assert.Equal(new[] { "Furniture/1600 x 800" }, rows);
            Assert.Equal("30, 16, 0", position);
        }

        /// <summary>
        /// The trailing step answers the save dialog by typing the CSV path into its third combo
        /// box and pressing Save. The clipboard copy is tab-separated, one property per line.
        /// </summary>
        [Fact]
        public void DetailsAreCopiedAndTheReportExportedAsCsv()
        {
            UIApplication ui = Open("31");
            string csv = Path.Combine(Host.Folder, "exclusions.csv"), copied = null, status = null;
            Run(ui, (Action<Form>)(form =>
            {
                FormScript.Apply(form, "wait=Inspect;click=copy;click=export");
                copied = Clipboard.GetText(); status = ((ReportForm)form).Status.Text;
                form.Close();
            }), "ComboBox[2]=" + csv + ";click=Save");

            Assert.Equal("Report saved", status);
            Assert.Contains("Reference instance\tMark\tD", copied.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            string[] lines = File.ReadAllLines(csv);
            // The file must start with the UTF-8 byte order mark before the header row.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            Assert.Equal("Record,Category,Family,Type,Original ID,Section,Property,Value", lines[0]);
            Assert.Equal("\"Report\",\"\",\"\",\"\",\"\",\"Status\",\"Analysis\",\"Complete\"", lines[1]);
            // Each property becomes its own quoted record that repeats the element's category,
            // family and type. The original ID reads Unavailable for the desk missing from group
            // 31.
            Assert.Contains("\"1\",\"Furniture\",\"Desk\",\"1600 x 800\",\"Unavailable\",\"Type\",\"Width\",\"1600\"", lines);
            Assert.Contains("\"1\",\"Furniture\",\"Desk\",\"1600 x 800\",\"Unavailable\",\"Materials\",\"Material\",\"Oak\"", lines);
        }

        /// <summary>
        /// Group 30 lacks the chair at (2,2). The expected views are plan 1 and the 3D view; plan 4
        /// on Level 2 is absent. Sorting before the comparison keeps the list's own order out of
        /// the check.
        /// </summary>
        [Fact]
        public void ViewsCoveringTheLocationAreListedZoomedAndOpened()
        {
            UIApplication ui = Open("30");
            List<string> views = null;
            Run(ui, Answer("wait=Inspect;click=zoom;wait=Inspect", f => views = f.ViewList.Items.Cast<object>().Select(v => v.ToString()).ToList()));
            Assert.Equal(new[] { "Level 1 | FloorPlan", "{3D} | ThreeD" }, views.OrderBy(v => v, StringComparer.Ordinal));
            // Zooming the plan frames a 2 ft box around the chair, from (1,1) to (3,3). The points
            // are compared as text.
            Assert.Equal(new[] { new XYZ(1, 1, 0), new XYZ(3, 3, 0) }.Select(p => p.ToString()), ui.ActiveUIDocument.GetOpenUIViews().Single(v => v.ViewId.Value == 1).GetZoomCorners().Select(p => p.ToString()));

            // A second run picks the 3D entry and opens it, which makes view 5 active and gives it
            // a zoom box of two corners.
            Run(ui, Answer("wait=Inspect;ViewList={3D} | ThreeD;click=open;wait=Inspect", f => { }));
            Assert.Equal(5, ui.ActiveUIDocument.ActiveView.Id.Value);
            Assert.Equal(2, ui.ActiveUIDocument.GetOpenUIViews().Single(v => v.ViewId.Value == 5).GetZoomCorners().Count);
        }

        /// <summary>
        /// Group 31 is picked. Then, with the window still open, the selection moves to 30 and a
        /// transaction pins element 101. That model change must mark the report stale and disable
        /// zoom. An export made while stale must say so.
        /// </summary>
        [Fact]
        public void AModelChangeMarksTheReportStaleAndRefreshRescansThePickedGroups()
        {
            UIApplication ui = Open("");
            PickAnswers.Enqueue("e:31");
            string stale = null, refreshed = null, csv = Path.Combine(Host.Folder, "stale.csv"); bool zoomable = true; List<string> rows = null;
            Run(ui, (Action<Form>)(form =>
            {
                ReportForm report = (ReportForm)form;
                FormScript.Apply(form, "Scope=Pick groups;click=Inspect;wait=Inspect");
                ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(30) });
                using (Transaction t = new Transaction(Doc(ui), "Pin")) { t.Start(); Doc(ui).GetElement(new ElementId(101)).Pinned = true; t.Commit(); }
                stale = report.Status.Text;
                zoomable = FormScript.Find(form, "zoom").Enabled;
                // Refresh rescans the picked group 31, not the current selection 30, so the single
                // desk row comes back rather than group 30's chair.
                FormScript.Apply(form, "click=export;click=refresh;wait=Inspect");
                refreshed = report.Status.Text; rows = Rows(form);
                form.Close();
            }), "ComboBox[2]=" + csv + ";click=Save");
            Assert.Equal("Model changed | Refresh required", stale);
            Assert.False(zoomable);
            Assert.Contains("\"Status\",\"Analysis\",\"Stale - refresh required\"", File.ReadAllText(csv));
            Assert.Equal("1 excluded elements | Analysis complete", refreshed);
            Assert.Equal(new[] { "Furniture/1600 x 800" }, rows);
        }

        /// <summary>
        /// Mirror -1 flips only the x axis tip. For example, a quarter turn with mirror -1 gives an
        /// x tip of (0,-1) and a y tip of (-1,0), both measured from the point.
        /// </summary>
        private static Member Instance(string key, double x, double y, double turn = 0, int mirror = 1)
        {
            // A family instance's shape: its point and the tips of its turned (and mirrored) axes.
            XYZ p = new XYZ(x, y, 0), bx = new XYZ(Math.Cos(turn) * mirror, Math.Sin(turn) * mirror, 0), by = new XYZ(-Math.Sin(turn), Math.Cos(turn), 0);
            return new Member { Key = key, Shape = new[] { p, p + bx, p + by, p + XYZ.BasisZ }.Select(v => new Point3(v.X, v.Y, v.Z)).ToList() };
        }

        /// <summary>
        /// Under the mirror and quarter turn, (x, y) maps to (-y, -x). The desk at (2,0) goes to
        /// (0,-2) and the cabinet at (8,3) to (-3,-8). Those two survive, so the members at indices
        /// 1 and 2, the second desk and the chair, are reported missing, and the placement is found
        /// to be mirrored.
        /// </summary>
        [Fact]
        public void SurvivorsAreMatchedUnderTurnAndMirrorAndTheMissingOnesNamed()
        {
            var definition = new List<Member> { Instance("desk", 2, 0), Instance("desk", 6, 0), Instance("chair", 2, 2), Instance("cabinet", 8, 3) };
            // Mirrored about the group's Y axis, then turned a quarter: (x, y) goes to (-y, -x).
            var actual = new List<Member> { Instance("desk", 0, -2, Math.PI / 2, -1), Instance("cabinet", -3, -8, Math.PI / 2, -1) };
            MatchResult match = ExclusionMatcher.Compare(definition, actual, 0);
            Assert.True(match.Resolved, match.Reason);
            Assert.Equal(new[] { 1, 2 }, match.Missing);
            Assert.Equal(-1, match.Placement.Mirror);

            // A survivor a little over a millimetre away from any place the definition allows matches nothing.
            actual[0].Shape = actual[0].Shape.Select(p => p.Plus(new Point3(0.0035, 0, 0))).ToList();
            Assert.Equal("Members could not be matched safely to the definition (geometry, type or placement differs).", ExclusionMatcher.Compare(definition, actual, 0).Reason);
        }

        /// <summary>
        /// In the first case, two coincident members let the survivor match either one. In the
        /// second, the definition holds fewer members than the instance. In the third, a single
        /// point gives no orientation, so a turn can carry the survivor at (2,0) onto either (2,0)
        /// or (0,2), leaving two possible missing places.
        /// </summary>
        [Theory]
        [InlineData("a@2,0;a@2,0", "a@2,0", "Coincident repeated members have more than one valid match.")]
        [InlineData("a@2,0", "a@2,0;a@6,0", "Reference has fewer members than the selected instance.")]
        [InlineData("a@2,0;a@0,2", "a@2,0", "Surviving members allow different excluded locations; no location was guessed.")]
        public void AmbiguousOrImpossibleMatchesAreRefused(string definition, string actual, string reason)
        {
            // Members of one point each ("key@x,y"), as an element with a plain location point gives.
            Func<string, List<Member>> parse = text => text.Split(';').Select(t => t.Split('@', ',')).Select(a => new Member { Key = a[0], Shape = { new Point3(double.Parse(a[1]), double.Parse(a[2]), 0) } }).ToList();
            MatchResult match = ExclusionMatcher.Compare(parse(definition), parse(actual), 0);
            Assert.False(match.Resolved);
            Assert.Equal(reason, match.Reason);
        }

        /// <summary>
        /// With the chair (103) added and the type's name restored, group 30 is complete. Group
        /// 31's missing desk is then read from group 30 itself, so the one item's source says so
        /// and no copy is placed. Scan's progress callback is ignored here.
        /// </summary>
        [Fact]
        public void ACompleteInstanceIsTheReferenceAndADetailGroupWithoutOneIsAnIssue()
        {
            // Group 30 named as its type is complete: group 31 is compared with it, and nothing is placed.
            UIApplication ui = Open("30, 31", Sample.Replace("\"Id\": 30, \"Name\": \"Office Pod (members excluded)\"", "\"Id\": 30, \"Name\": \"Office Pod\"").Replace("\"MemberIds\": [101, 102, 104, 105]", "\"MemberIds\": [101, 102, 103, 104, 105]")
                .Replace("{ \"$type\": \"FamilyInstance\", \"Id\": 104,", "{ \"$type\": \"FamilyInstance\", \"Id\": 103, \"Category\": \"OST_Furniture\", \"TypeId\": 11, \"Location\": { \"$type\": \"LocationPoint\", \"Point\": [2, 2, 0] } },\n    { \"$type\": \"FamilyInstance\", \"Id\": 104,"));
            Document doc = Doc(ui);
            ScanReport report = RevitService.Scan(doc, RevitService.Groups(doc, new[] { new ElementId(30), new ElementId(31) }), s => { });
            Assert.True(report.Complete);
            Assert.Equal(new[] { "Complete existing instance; values are reference values" }, report.Items.Select(i => i.Details.Single(d => d.Property == "Property source").Value));

            // A detail group (owned by a view) gets no temporary copy.
            ui = Open("31", Sample.Replace("\"TypeId\": 50, \"MemberIds\": [111", "\"TypeId\": 50, \"OwnerViewId\": 1, \"MemberIds\": [111"));
            doc = Doc(ui);
            report = RevitService.Scan(doc, RevitService.Groups(doc, new[] { new ElementId(31) }), s => { });
            Assert.Equal(new[] { "Selection 1: No complete detail-group reference exists. This selection is incomplete, not an empty result." }, report.Issues);
            Assert.Empty(doc.UndoHistory);
        }

        /// <summary>
        /// Cells that start with =, + or @ gain a leading apostrophe. Embedded quotes are doubled,
        /// and a line break stays inside its quoted cell. The header ends in \r\n, while every
        /// record ends in Environment.NewLine. Any unresolved selection makes the status Incomplete
        /// and adds an Issue record before the items.
        /// </summary>
        [Fact]
        public void CsvCellsAreQuotedAndFormulaLikeTextIsDefused()
        {
            var report = new ScanReport { Examined = 1 };
            report.Issues.Add("Selection 1: x");
            var item = new ExcludedItem { Category = "=Cat", Family = "F,\"G\"", Type = "T", ElementId = "Unavailable" };
            item.Details.Add(new ValueRow("S", "+P", "@V\r\nW"));
            report.Items.Add(item);
            Assert.Equal("Record,Category,Family,Type,Original ID,Section,Property,Value\r\n"
                + "\"Report\",\"\",\"\",\"\",\"\",\"Status\",\"Analysis\",\"Incomplete\"" + Environment.NewLine
                + "\"Issue\",\"\",\"\",\"\",\"\",\"Status\",\"Unresolved selection\",\"Selection 1: x\"" + Environment.NewLine
                + "\"1\",\"'=Cat\",\"F,\"\"G\"\"\",\"T\",\"Unavailable\",\"S\",\"'+P\",\"'@V\r\nW\"" + Environment.NewLine, ReportCsv.Write(report, false));
        }
    }
}
