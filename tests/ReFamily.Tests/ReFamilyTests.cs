using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using TestSupport;
using Xunit;
using Zalnetra.InPlaceFamilies;

namespace ReFamily.Tests
{
    public class ReFamilyTests
    {
        // Plinths 20 (in-place "Plinth") and 21 ("Plinth 2", the same body turned 90 degrees at x=10):
        // a 4x2x1 ft base with two 0.5 ft pegs, 8.25 ft3; 24 ("Plinth 3") its mirror image at x=20;
        // bench 22 (in-place, Furniture), one box; 23 a loadable chair. Types carry "Material Note",
        // instances "Finish". 20 and 21 selected.
        private static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models");
        private static readonly string Model = File.ReadAllText(Path.Combine(Root, "ReFamily.json"));

        public ReFamilyTests()
        {
            // The tool's reports and temporary files go to its fixed workspace, D:\02 CODEX\...; under
            // Mono that is a folder of the working directory, here the test run's own.
            Environment.CurrentDirectory = Host.Folder;
            foreach (string folder in new[] { "reports", "temporary" }) Directory.CreateDirectory("D:/02 CODEX/01 PROJECTS/02 ZENTANOR/work/tool-settings/ReFamily/" + folder);
        }

        private static UIApplication Open(string selection = "20, 21", Func<string, string> edit = null)
        {
            UIApplication ui = Host.Open((edit ?? (s => s))(Model.Replace("\"Selection\": [20, 21]", "\"Selection\": [" + selection + "]")));
            ui.Application.FamilyTemplatePath = Path.GetFullPath(Path.Combine(Root, "FamilyTemplates"));
            return ui;
        }
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static List<string> ReFamily(UIApplication ui, params object[] steps) => Host.RunModeless(ui, () => ReFamilyEntry.Execute(ui), steps);
        private static IEnumerable<T> All<T>(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(T)).Cast<T>();
        private static string Text(Element e, string name) => e.LookupParameter(name)?.AsString();
        /// <summary>The result rows of the ReFamily window as it last closed ("original / result / ...").</summary>
        private static string Rows => Host.Closed.Last();

        [Fact]
        public void InPlaceFamiliesBecomeSharedNestedFamiliesAndTheCheckedOriginalsAreDeleted()
        {
            UIApplication ui = Open();
            ReFamily(ui, "WholeProject=true;click=1. Inspect;wait=2. Proceed;click=2. Proceed;wait=3. Check (optional);click=3. Check (optional);wait=4. Delete Originals;click=4. Delete Originals;wait=Review View;wait=Deleted 4;close",
                "click=Proceed", "click=Proceed", "click=Delete Originals");

            Assert.Contains("20 / Deleted", Rows); Assert.Contains("24 / Deleted", Rows);
            // The originals went with their in-place families; the chair stays.
            Assert.Equal(new[] { "Chair" }, All<Family>(ui).Where(f => !f.Name.StartsWith("ZENTANOR_", StringComparison.Ordinal)).Select(f => f.Name));
            List<FamilyInstance> parents = All<FamilyInstance>(ui).Where(i => i.Symbol.Family.Name.StartsWith("ZENTANOR_ReFamily_", StringComparison.Ordinal)).ToList();
            Assert.Equal(new[] { "Plinth Bush-hammered 3", "Plinth 2 Polished 3", "Bench Oiled 1", "Plinth 3 Sandblasted 3" }, parents.Select(p => p.Symbol.Name + " " + Text(p, "Finish") + " " + p.GetSubComponentIds().Count));
            Assert.Equal("Cast concrete", Text(parents[0].Symbol, "Material Note"));
            // The plinth's identical pegs share one child family.
            Assert.Equal(2, parents[0].GetSubComponentIds().Select(id => ((FamilyInstance)Doc(ui).GetElement(id)).Symbol.Family.Id).Distinct().Count());
            Assert.Equal(8.25, parents[0].get_Parameter(new Guid("f3801b5c-071f-4c8d-8eaa-7302901948c2")).AsDouble(), 9);
            // The review view is the active one; the ledger is kept in the model.
            Assert.StartsWith("ZENTANOR_InPlace_Batch_", ui.ActiveUIDocument.ActiveView.Name);
            string ledger = All<DataStorage>(ui).Single().GetEntity(Schema.Lookup(new Guid("9b8d5e08-4bac-4f21-bb35-72e19a81d1a0"))).Get<string>("Json");
            Assert.Contains("\"Stage\":\"Cleaned\"", ledger);
        }

        [Fact]
        public void TheLabRetainsAVerifiedReviewPairBesideTheOriginals()
        {
            UIApplication ui = Open();
            Host.Run(() => Entry.ExecuteLab(ui), "click=Create Review", "click=Create Review");

            Assert.Contains("VERIFIED REVIEW PAIR RETAINED; ORIGINALS KEPT; FILE NOT SAVED", Host.Closed.Last());
            Family review = All<Family>(ui).Single(f => f.Name.StartsWith("ZENTANOR_InPlace_Review_20_21_", StringComparison.Ordinal));
            List<FamilyInstance> pair = All<FamilyInstance>(ui).Where(i => i.Symbol.Family.Id == review.Id).ToList();
            Assert.Equal(new[] { "Plinth Bush-hammered", "Plinth 2 Polished" }, pair.Select(i => i.Symbol.Name + " " + Text(i, "Finish")));
            // The second copy is turned as the second original is.
            Assert.Equal(Math.PI / 2, ((LocationPoint)pair[1].Location).Rotation, 9);
            Assert.NotNull(Doc(ui).GetElement(new ElementId(20))); Assert.NotNull(Doc(ui).GetElement(new ElementId(21)));
            Assert.Equal("ZENTANOR_InPlace_Review_" + pair[0].Id, ui.ActiveUIDocument.ActiveView.Name);
        }

        [Fact]
        public void TheBatchLabGroupsMatchingOriginalsIntoOneFamilyAndChecksThem()
        {
            UIApplication ui = Open();
            Host.Run(() => Entry.ExecuteBatchLab(ui), "click=1. Inspect All;click=2. Create;click=3. Check", "click=Proceed", "click=Proceed");

            // The bench (22) and the mirror image of 20 (24) have groups of their own.
            string rows = Host.Closed.Last();
            Assert.Contains("20 / 1 / Passed", rows); Assert.Contains("21 / 1 / Passed", rows); Assert.Contains("22 / 2 / Passed", rows); Assert.Contains("24 / 3 / Passed", rows);
            Family plinths = All<Family>(ui).Single(f => f.Name.EndsWith("_1", StringComparison.Ordinal) && f.Name.StartsWith("ZENTANOR_InPlace_Batch_", StringComparison.Ordinal));
            Assert.Equal(new[] { "Plinth", "Plinth 2" }, plinths.GetFamilySymbolIds().Select(id => Doc(ui).GetElement(id).Name).OrderBy(n => n));
            Assert.StartsWith("ZENTANOR_InPlace_Batch_", ui.ActiveUIDocument.ActiveView.Name);
        }
    }
}
