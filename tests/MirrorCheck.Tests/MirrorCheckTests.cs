/*
 * Tests the mirror check tool. Most tests run it modelessly on a JSON stub model whose active view
 * and selection are filled in per test, drive its window with a script, and read the result grid's
 * id and state columns and the status text. Other tests call the scanning class directly,
 * including one that changes the model between starting and stepping a scan, and some load a
 * settings file by itself. The settings file at its default path is deleted before each test, so
 * saved choices carry over only between runs inside one test. Preview tests check that colours,
 * halftone and selection are put back and that no undo entry remains.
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
using Zalnetra.JalveLio.MirrorCheck;

namespace MirrorCheck.Tests
{
    public class MirrorCheckTests
    {
        // Doors 20 (mirrored), 21, 24 (mirrored, already halftone in view 1); group 30 holds chair 22
        // (mirrored) and group 31, which holds chair 23; 40 is a wall; 2 is the solid fill.
        private const string Model = @"{
  ""Title"": ""Mirrors"", ""ActiveViewId"": VIEW, ""Selection"": [SELECTION],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"", ""ElementOverrides"": { ""24"": { ""Halftone"": true } } },
    { ""$type"": ""View"", ""Id"": 3, ""Name"": ""Door Schedule"", ""ViewType"": ""Schedule"" },
    { ""$type"": ""FillPatternElement"", ""Id"": 2, ""Name"": ""<Solid fill>"", ""IsSolidFill"": true },
    { ""$type"": ""FamilySymbol"", ""Id"": 10, ""Name"": ""0915 x 2134mm"", ""FamilyName"": ""Single-Flush"", ""Category"": ""OST_Doors"" },
    { ""$type"": ""FamilySymbol"", ""Id"": 11, ""Name"": ""Chair"", ""FamilyName"": ""Chair-Breuer"", ""Category"": ""OST_Furniture"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 20, ""TypeId"": 10, ""Mirrored"": true, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 21, ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 22, ""TypeId"": 11, ""Mirrored"": true, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 23, ""TypeId"": 11, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [25, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 24, ""TypeId"": 10, ""Mirrored"": true, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [40, 0, 0] } },
    { ""$type"": ""Group"", ""Id"": 30, ""Name"": ""Lobby"", ""MemberIds"": [22, 31], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 0, 0] } },
    { ""$type"": ""Group"", ""Id"": 31, ""Name"": ""Chairs"", ""MemberIds"": [23], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [25, 0, 0] } },
    { ""$type"": ""Element"", ""Id"": 40, ""Name"": ""Basic Wall"", ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [50, 0, 0] } }
  ] }";

        // Each test starts from the default settings.
        public MirrorCheckTests() { File.Delete(MirrorSettings.DefaultPath); }

        /// <summary>
        /// The VIEW and SELECTION placeholders are replaced as text; the default selects doors 20,
        /// 21 and 24, group 30 and wall 40 in plan 1.
        /// </summary>
        private static UIApplication Open(string selection = "20, 21, 24, 30, 40", int view = 1) => Host.Open(Model.Replace("SELECTION", selection).Replace("VIEW", view.ToString()));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        /// <summary>
        /// Plan 1, whose element overrides the preview tests read.
        /// </summary>
        private static View Plan(UIApplication ui) => (View)Doc(ui).GetElement(new ElementId(1));

        /// <summary>Runs the tool as wrapper 044 does and keeps Revit idling until its window closes.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
            => Host.RunModeless(ui, () => MirrorCheckCommand.RunFromPyRevit(ui), steps);

        /// <summary>Answers the window with a script, then reads its result rows ("id state") and status, and closes it.</summary>
        private static Action<Form> Answer(string script, List<string> rows, string[] status = null) => form =>
        {
            // The script runs first, so the rows and status reflect what it did.
            FormScript.Apply(form, script);
            // Column 0 holds the id and column 4 the state, joined as in "20 Mirrored".
            rows.AddRange(((DataGridView)FormScript.Find(form, "results")).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + " " + r.Cells[4].Value));
            // Status is a one-slot array so the caller can read the text after the lambda has run.
            if (status != null) status[0] = FormScript.Find(form, "status").Text;
            // The script may already have closed the form.
            if (!form.IsDisposed) form.Close();
        };

        [Fact]
        public void CurrentSelectionIsInspectedOnOpeningWithGroupMembers()
        {
            UIApplication ui = Open();
            var rows = new List<string>();
            var status = new string[1];
            Run(ui, Answer("wait=Inspect", rows, status));

            // The directly selected doors come first in selection order, then group 30's chair 22,
            // then chair 23 through nested group 31; wall 40 is the one skipped.
            Assert.Equal(new[] { "20 Mirrored", "21 Not mirrored", "24 Mirrored", "22 Mirrored", "23 Not mirrored" }, rows);
            Assert.Equal("3 mirrored | 2 not mirrored | 0 unavailable | 1 skipped", status[0]);
        }

        /// <summary>
        /// Picking door 21 and group 30 yields 21 and both chairs. The frame from x 15 to 30 takes
        /// in groups 30 and 31 and chairs 22 and 23, and each chair is reported once.
        /// </summary>
        [Theory]
        [InlineData("Pick families / groups", "e:21,30", new[] { "21 Not mirrored", "22 Mirrored", "23 Not mirrored" })]
        [InlineData("Select area", "r:15,-5,30,5", new[] { "22 Mirrored", "23 Not mirrored" })]
        public void PickedOrFramedElementsAreInspected(string mode, string pick, string[] expected)
        {
            // Nothing is preselected, so the rows come from the pick alone.
            UIApplication ui = Open("");
            PickAnswers.Enqueue(pick);
            var rows = new List<string>();
            Run(ui, Answer("selection=" + mode + ";click=Inspect;wait=Inspect", rows));
            Assert.Equal(expected, rows);
        }

        [Fact]
        public void SelectMirroredSelectsThemAndClosesTheWindow()
        {
            UIApplication ui = Open();
            // Select mirrored closes the window itself, so no close step follows.
            Run(ui, "wait=Inspect;click=Select mirrored");

            // The selection holds the mirrored ids in row order; the wall, the groups and door 21
            // are dropped.
            Assert.Equal(new long[] { 20, 24, 22 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
            Assert.True(MirrorCheckCommand.IsQuiescent());
        }

        [Fact]
        public void PreviewColoursTheMirroredOnesRedAndRestoresTheView()
        {
            UIApplication ui = Open();
            var during = new List<OverrideGraphicSettings>();
            // Overrides are sampled while the preview waits at its pick, after they are applied
            // and before they are restored.
            PickAnswers.Waiting = prompt => during.AddRange(new[] { 20, 21, 24 }.Select(i => Plan(ui).GetElementOverrides(new ElementId(i))));
            var status = new string[1];
            // Clearing the hook keeps later tests from sampling.
            try { Run(ui, Answer("wait=Inspect;click=Preview mirrored;wait=Inspect", new List<string>(), status)); }
            finally { PickAnswers.Waiting = null; }

            // Mirrored door 20 shows a red line colour and the solid fill pattern 2.
            Assert.Equal(new byte[] { 230, 35, 45 }, new[] { during[0].ProjectionLineColor.Red, during[0].ProjectionLineColor.Green, during[0].ProjectionLineColor.Blue });
            Assert.Equal(2, during[0].SurfaceForegroundPatternId.Value);
            // Unmirrored door 21 gets no colour.
            Assert.False(during[1].ProjectionLineColor.IsValid);
            // Mirrored door 24 loses its halftone while the preview runs.
            Assert.False(during[2].Halftone);
            Assert.Equal("Preview ended. Original view graphics and selection restored.", status[0]);
            // Afterwards door 20 has no colour again, door 24 has its halftone back, the selection
            // is as opened, and the undo history is empty.
            Assert.False(Plan(ui).GetElementOverrides(new ElementId(20)).ProjectionLineColor.IsValid);
            Assert.True(Plan(ui).GetElementOverrides(new ElementId(24)).Halftone);
            Assert.Equal(new long[] { 20, 21, 24, 30, 40 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Fact]
        public void SettingsAreSavedOnClosingAndReadBackNextTime()
        {
            // Chooses Select area and Mirrored after the first inspection; closing the window
            // saves them.
            Run(Open(), "wait=Inspect;selection=Select area;filter=Mirrored;close");
            // Both choices are saved as numbers: selection mode 2 and filter 1.
            Assert.Contains("<MirrorCheck selection=\"2\" filter=\"1\" />", File.ReadAllText(MirrorSettings.DefaultPath));

            var rows = new List<string>();
            string[] chosen = null;
            // The combos are read before Answer closes the window.
            Run(Open(), (Action<Form>)(form => { chosen = new[] { FormScript.Find(form, "selection").Text, FormScript.Find(form, "filter").Text }; Answer("wait=Inspect", rows)(form); }));
            Assert.Equal(new[] { "Select area", "Mirrored" }, chosen);
            // The Mirrored filter leaves only 20, 24 and 22 of the preselection's rows.
            Assert.Equal(new[] { "20 Mirrored", "24 Mirrored", "22 Mirrored" }, rows);
        }

        [Fact]
        public void NestedGroupsAreExpandedAndEachInstanceReportedOnce()
        {
            UIApplication ui = Open("23, 30, 31");
            // Scans the selection without opening the window.
            MirrorReport report = new MirrorSession(ui.ActiveUIDocument).Scan(0);

            // Chair 23 is selected directly and reached again through groups 31 and 30, yet
            // appears once and under its innermost group 31; chair 22 comes from group 30.
            Assert.Equal(new[] { "23", "22" }, report.Rows.Select(r => r.Id));
            Assert.Equal(new[] { "Chairs [31]", "Lobby [30]" }, report.Rows.Select(r => r.Group));
            // Groups 30 and 31 each count once.
            Assert.Equal(2, report.Groups);
        }

        [Fact]
        public void OnlyInstancesThatCannotBeReadAreUnavailable()
        {
            UIApplication ui = Open("20, 30, 40");
            MirrorSession session = new MirrorSession(ui.ActiveUIDocument);
            // Door 20 is taken into the scan at Begin and deleted before any Step reads it.
            session.Begin(0);
            using (Transaction t = new Transaction(Doc(ui), "Delete")) { t.Start(); Doc(ui).Delete(new ElementId(20)); t.Commit(); }
            // Step returns true once the scan is done.
            while (!session.Step()) { }
            MirrorReport report = session.Finish();

            // The deleted door is Unavailable with a reason; readable rows have an empty detail,
            // hence the trailing space.
            Assert.Equal(new[] { "20 Unavailable Element no longer exists.", "22 Mirrored ", "23 Not mirrored " }, report.Rows.Select(r => r.Id + " " + r.Status + " " + r.Detail));
            // Wall 40 is still the one skipped.
            Assert.Equal("1 mirrored | 1 not mirrored | 1 unavailable | 1 skipped", report.Summary);
        }

        [Fact]
        public void PreviewIsRefusedWhereOverridesAreNotAllowedAndRestoredWhenItFails()
        {
            // View 3 is a schedule.
            UIApplication ui = Open(view: 3);
            var status = new string[1];
            Run(ui, Answer("wait=Inspect;click=Preview mirrored;wait=Inspect", new List<string>(), status));
            Assert.StartsWith("Temporary color preview is unavailable in this view", status[0]);

            ui = Open();
            // A point answer where the preview waits for an element pick makes the preview fail.
            PickAnswers.Enqueue("p:0,0,0");
            Run(ui, Answer("wait=Inspect;click=Preview mirrored;wait=Inspect", new List<string>(), status));
            Assert.Contains("does not answer a e pick", status[0]);
            // Even after the failure, overrides, selection and undo history are back as they were.
            Assert.False(Plan(ui).GetElementOverrides(new ElementId(20)).ProjectionLineColor.IsValid);
            Assert.True(Plan(ui).GetElementOverrides(new ElementId(24)).Halftone);
            Assert.Equal(new long[] { 20, 21, 24, 30, 40 }, ui.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Fact]
        public void AChangeToTheModelDropsTheShownReport()
        {
            UIApplication ui = Open();
            var rows = new List<string>();
            var status = new string[1];
            bool selectable = true;
            // The whole check runs in one window callback, so the model changes while the report
            // is shown.
            Run(ui, (Action<Form>)(form =>
            {
                FormScript.Apply(form, "wait=Inspect");
                // Pinning door 21 is a committed model change.
                using (Transaction t = new Transaction(Doc(ui), "Pin")) { t.Start(); Doc(ui).GetElement(new ElementId(21)).Pinned = true; t.Commit(); }
                selectable = FormScript.Find(form, "selectButton").Enabled;
                // An empty script only reads the grid and status and closes the window.
                Answer("", rows, status)(form);
            }));
            // The select button is disabled and the grid is emptied.
            Assert.False(selectable);
            Assert.Empty(rows);
            Assert.Equal("Model changed. Inspect again.", status[0]);
        }

        [Fact]
        public void SettingsOutOfRangeOrUnderAnotherRootFallBackOneByOne()
        {
            string path = Path.Combine(Host.Folder, "mirror-settings.xml");
            // Selection 7 is out of range and falls back to 1, while filter 3 is kept.
            File.WriteAllText(path, "<MirrorCheck selection=\"7\" filter=\"3\" />");
            MirrorSettings s = MirrorSettings.Load(path);
            Assert.Equal(new[] { 1, 3 }, new[] { s.SelectionMode, s.ResultFilter });

            // Under another root element neither attribute is read, which gives the defaults 1 and
            // 0.
            File.WriteAllText(path, "<Other selection=\"0\" filter=\"2\" />");
            s = MirrorSettings.Load(path);
            Assert.Equal(new[] { 1, 0 }, new[] { s.SelectionMode, s.ResultFilter });
        }
    }
}
