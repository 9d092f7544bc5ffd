/*
 * Drives the in-place family conversion tool through the test host against a JSON stub model,
 * testing both its scripted windows and its inner parts. Open rewrites the shared model text for
 * each test and loads it: it sets the selection, can add properties to element 22 and can append
 * an element. ReFamily then runs the modeless entry with step scripts. The asserts read the last
 * closed window's text, the model's elements and the undo history. Lower-level tests call
 * Inspector.Read and GeometryMatch directly on shapes read from elements 20, 21 and 24. Each test
 * opens its own model, so no document state carries over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.InPlaceFamilies;

namespace ReFamily.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Resolved against the test assembly's folder, so the stub models and family templates are
        /// found wherever the tests run from.
        /// </summary>
        private static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models");
        /// <summary>
        /// Read once; each test edits its own copy of this text through Open.
        /// </summary>
        private static readonly string Model = File.ReadAllText(Path.Combine(Root, "ReFamily.json"));
        /// <summary>
        /// The full four-stage run as one script: each click follows a wait for the same button, so
        /// a stage is clicked only once it is offered.
        /// </summary>
        private const string Chain = "click=1. Inspect;wait=2. Proceed;click=2. Proceed;wait=3. Check (optional);click=3. Check (optional);wait=4. Delete Originals;click=4. Delete Originals";

        public RuleTests()
        {
            // Each test starts in the host's folder with the reports and temporary folders
            // present; the local-data test moves the current directory itself afterwards.
            Environment.CurrentDirectory = Host.Folder;
            foreach (string folder in new[] { "reports", "temporary" }) Directory.CreateDirectory("D:/02 CODEX/01 PROJECTS/02 ZENTANOR/work/tool-settings/ReFamily/" + folder);
        }

        /// <summary>The model with the selection given and, optionally, element 22 (the bench) edited or an element added.</summary>
        private static UIApplication Open(string selection, string bench = "", string added = null)
        {
            // String.Replace changes nothing when the text isn't found, so the model file must
            // keep these two spellings exactly. Bench text lands right after element 22's id; for
            // example, "Pinned": true, makes the bench pinned.
            string json = Model.Replace("\"Selection\": [20, 21]", "\"Selection\": [" + selection + "]").Replace("\"Id\": 22, ", "\"Id\": 22, " + bench);
            // The added element is spliced in after a comma, before the element array closes, so
            // it must be one complete JSON object.
            if (added != null) json = json.Replace("\n  ] }", ",\n    " + added + "\n  ] }");
            UIApplication ui = Host.Open(json);
            // Points family creation at the stub templates folder.
            ui.Application.FamilyTemplatePath = Path.GetFullPath(Path.Combine(Root, "FamilyTemplates"));
            return ui;
        }
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static FamilyInstance Instance(Document doc, int id) => (FamilyInstance)doc.GetElement(new ElementId(id));
        /// <summary>
        /// The first script drives the tool window; the later ones answer, in turn, the windows the
        /// run opens.
        /// </summary>
        private static List<string> ReFamily(UIApplication ui, params object[] steps) => Host.RunModeless(ui, () => ReFamilyEntry.Execute(ui), steps);

        [Theory]
        [InlineData("\"Pinned\": true, ", "Pinned source: trial unsupported.")]
        [InlineData("\"HostId\": 23, ", "Hosted or nested source: trial unsupported.")]
        public void InspectionFlagsSourcesItCannotConvert(string bench, string issue)
        {
            Document doc = Doc(Open("", bench));
            AuditReport report = new AuditReport(doc);
            // The shape is disposed at once; only what Read wrote into the report is checked.
            using (Inspector.Read(doc, Instance(doc, 22), report)) { }
            Assert.Equal(new[] { issue }, report.Elements.Single().Issues);
            // The volume is still measured for a source the tool flags, compared to nine decimal
            // places.
            Assert.Equal(13.5, report.Elements.Single().Volume, 9);
        }

        [Fact]
        public void TheSelectedScopeTakesInPlaceOriginalsOnlyAndAPinnedOneIsKept()
        {
            // Of the three selected elements, 20 is converted, the pinned bench 22 is refused and
            // kept, and 23 never appears in the rows.
            UIApplication ui = Open("20, 22, 23", "\"Pinned\": true, ");
            ReFamily(ui, "click=1. Inspect;wait=2. Proceed;click=2. Proceed;wait=3. Check (optional);close", "click=Proceed");

            string rows = Host.Closed.Last();
            Assert.Contains("20 / Created", rows);
            Assert.Matches(@"22 / Failed / [\d.]+ / Pinned, hosted, grouped, design-option or native nested source is not supported; original kept\.", rows);
            Assert.DoesNotContain("23 /", rows);
            Assert.Single(new FilteredElementCollector(Doc(ui)).OfClass(typeof(Family)).Cast<Family>(), f => f.Name.StartsWith("ZENTANOR_ReFamily_", StringComparison.Ordinal));
        }

        [Fact]
        public void OnAMachineWithoutTheFixedWorkspaceTheReportsGoToTheUsersLocalData()
        {
            // A fresh subfolder becomes the working directory; the asserts expect the reports
            // under the user's local application data.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Host.Folder, "workstation")).FullName;
            UIApplication ui = Open("20");
            ReFamily(ui, "click=1. Inspect;wait=2. Proceed;click=2. Proceed;wait=3. Check (optional);close", "click=Proceed");

            Assert.Contains("20 / Created", Host.Closed.Last());
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENTANOR", "work", "tool-settings", "ReFamily", "reports")));
        }

        [Fact]
        public void IndependentPartsGetAFamilyEachAndIdenticalPegsShareOne()
        {
            UIApplication ui = Open("20");
            ReFamily(ui, "Mode=Independent parts - no parent family;click=1. Inspect;wait=2. Proceed;click=2. Proceed;wait=3. Check (optional);close", "click=Proceed");

            List<FamilyInstance> parts = new FilteredElementCollector(Doc(ui)).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Where(i => i.Symbol.Family.Name.StartsWith("ZENTANOR_ReFamilyPart_", StringComparison.Ordinal)).ToList();
            // Takes the collector's order as path order: the body 20/1 has volume 8 and the two
            // pegs 0.125 each.
            Assert.Equal(new[] { "20/1 8", "20/2 0.125", "20/3 0.125" }, parts.Select(p => p.LookupParameter("ZENTANOR_Source_Part_Path").AsString() + " " + Math.Round(p.LookupParameter("ZENTANOR_Part_Volume").AsDouble(), 9)));
            // Three parts but two families, because the identical pegs share one family and type.
            Assert.Equal(2, parts.Select(p => p.Symbol.Family.Id).Distinct().Count());
            Assert.Equal(parts[1].Symbol.Id, parts[2].Symbol.Id);
            Assert.All(parts, p => Assert.Equal(Doc(ui).GetElement(new ElementId(20)).UniqueId, p.LookupParameter("ZENTANOR_Original_Element_UniqueId").AsString()));
        }

        [Fact]
        public void ARigidMatchFindsTheTurnBetweenCopiesButNotAMirrorImage()
        {
            Document doc = Doc(Open(""));
            AuditReport report = new AuditReport(doc);
            using (Shape first = Inspector.Read(doc, Instance(doc, 20), report))
            using (Shape turned = Inspector.Read(doc, Instance(doc, 21), report))
            using (Shape mirrored = Inspector.Read(doc, Instance(doc, 24), report))
            {
                // Element 21 is element 20 turned a quarter turn about Z, so the match maps X onto
                // Y, keeps Z and carries 20's centre onto 21's.
                Transform match = GeometryMatch.Find(first, turned, report);
                Assert.True(match.BasisX.IsAlmostEqualTo(XYZ.BasisY, 1e-9) && match.BasisZ.IsAlmostEqualTo(XYZ.BasisZ, 1e-9));
                Assert.True(match.OfPoint(first.Center()).IsAlmostEqualTo(turned.Center(), 1e-9));
                // Without the turn the parts don't line up, so the match found above is not the
                // identity.
                Assert.False(GeometryMatch.Equivalent(first.Parts, turned.Parts, Transform.Identity));
                InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => GeometryMatch.Find(first, mirrored, report));
                Assert.StartsWith("No verified rigid match", refused.Message);
            }
        }

        [Fact]
        public void AMirrorImagePairIsNotVerifiedAndLeavesTheModelAsItWas()
        {
            UIApplication ui = Open("20, 24");
            // The undo count taken before the run; the same count afterwards shows that nothing
            // was committed.
            int before = Doc(ui).UndoHistory.Count;
            Host.Run(() => Entry.ExecuteLab(ui), "click=Verify Pair;close");

            string report = Host.Closed.Last();
            Assert.Contains("NOT VERIFIED", report);
            Assert.Contains("No verified rigid match. Different, mirrored-only, or unsupported geometry.", report);
            Assert.Contains("Rollback: NOT STARTED", report);
            Assert.Equal(before, Doc(ui).UndoHistory.Count);
        }

        [Fact]
        public void AnOriginalWhoseDeletionWouldTakeAnotherElementIsKept()
        {
            // A fixture (26) hosted by the bench would go with it.
            UIApplication ui = Open("22", added: "{\"$type\": \"FamilyInstance\", \"Id\": 26, \"TypeId\": 17, \"Category\": \"OST_Furniture\", \"HostId\": 22, \"Location\": {\"$type\": \"LocationPoint\", \"Point\": [1, 10, 1.5]}}");
            // The last answer confirms the deletion, which is then blocked because the fixture 26
            // would go with 22.
            ReFamily(ui, Chain + ";wait=Delete blocked;close", "click=Proceed", "click=Proceed", "click=Delete Originals");

            Assert.Matches(@"22 / Delete blocked / [\d.]+ / Deletion would affect 26 \(Unclassified dependency\)\. Original kept; see Reports Folder", Host.Closed.Last());
            Assert.NotNull(Doc(ui).GetElement(new ElementId(22))); Assert.NotNull(Doc(ui).GetElement(new ElementId(26)));
        }

        [Fact]
        public void TheBatchLabKeepsAnOriginalWhoseInPlaceFamilyWouldGoWithIt()
        {
            // ReFamily deletes an original with its own in-place family and type; the batch lab
            // deletes an original only when nothing else goes with it.
            UIApplication ui = Open("22");
            // Two separate lab runs: the first inspects, creates and checks, and the second
            // deletes what passed.
            Host.Run(() => Entry.ExecuteBatchLab(ui), "click=1. Inspect All;click=2. Create;click=3. Check", "click=Proceed", "click=Proceed");
            Host.Run(() => Entry.ExecuteBatchLab(ui), "click=4. Delete Passed;close", "click=Delete Originals");

            Assert.Contains("22 / 2 / Delete blocked / Original retained: Verified replacement retained; deletion blocked by 2 additional elements.", Host.Closed.Last());
            Assert.NotNull(Doc(ui).GetElement(new ElementId(22)));
        }

        [Fact]
        public void TheLedgerKeepsTasksInTheModelAndAnEarlierTaskResumes()
        {
            UIApplication ui = Open("20");
            ReFamily(ui, "click=1. Inspect;wait=2. Proceed;click=2. Proceed;wait=3. Check (optional);close", "click=Proceed");

            string reopened = null, resumed = null, fresh = null;
            // The second run reopens the window on the same model; the callback scripts it
            // directly so the ledger can be read between steps.
            ReFamily(ui, (Action<Form>)(form =>
            {
                ReFamilyWindow window = (ReFamilyWindow)form;
                reopened = FormScript.Describe(form);
                FormScript.Apply(form, "click=New Task;wait=1. Inspect");
                fresh = window.Summary.Text;
                // Resume acts on the history grid's current cell, so the first task's row is made
                // current before the click.
                window.Pages.SelectedTab = window.HistoryPage;
                window.HistoryTasks.CurrentCell = window.HistoryTasks.Rows[0].Cells[0];
                FormScript.Apply(form, "click=Resume Task;wait=1. Inspect");
                resumed = FormScript.Describe(form);
                form.Close();
            }));

            Assert.Contains("Task 1 | 1 originals", reopened); Assert.Contains("20 / Created", reopened);
            Assert.Equal("No current task.", fresh);
            Assert.Contains("Task restored.", resumed); Assert.Contains("Task 1 | 1 originals", resumed); Assert.Contains("20 / Created", resumed);
        }
    }
}
