/*
 * Drives the smart insulation command end to end against a model loaded from a JSON file, by
 * scripting its modeless window and checking the document afterwards. Each test opens a fresh
 * host. It queues pick points for any drawing, then runs the command through Run, which hooks the
 * form's failure notification into a list instead of showing it. Scripted clicks follow in order.
 * Results are read back through the run storage, the type library storage, the undo history and
 * the text recorded when the window closed. Draw and Steps compose the script, so setup actions of
 * the test itself can run between clicks in the same window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;

namespace SmartInsulation.Tests
{
    public class SmartInsulationTests
    {
        /// <summary>
        /// The model path is resolved from the test assembly's base directory, so the relative
        /// climb to the model file depends on where the build places the assembly.
        /// </summary>
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/SmartInsulation.json"));

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>Opens the window through the command, answers it with the steps; failures are collected, not shown.</summary>
        private static List<string> Run(UIApplication ui, List<string> failures, params object[] steps)
            => Host.RunModeless(ui, () =>
            {
                string message = "";
                // The command must succeed before the form can be found; the newest open
                // SmartInsulationForm is taken because earlier runs in the same test may have left
                // forms registered.
                Assert.Equal(Result.Succeeded, new SmartInsulationCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
                SmartInsulationForm form = Application.OpenForms.OfType<SmartInsulationForm>().Last();
                // Routing failures into the caller's list lets a test assert on the exact refusal
                // messages and keeps dialogs from blocking the scripted run.
                form.FailureNotification = failures.Add;
            }, steps);

        /// <summary>Draws a chain through the points with the window's current type and options, then applies it (steps: choices first).</summary>
        private static string Draw(string choices, params string[] points)
        {
            // Points are queued before the click that starts picking; the trailing cancel ends the
            // pick loop, so a chain of n points yields n-1 drawn lines.
            PickAnswers.Enqueue(points);
            PickAnswers.Enqueue("cancel");
            // Each click is paired with a wait on the next control, so the following step runs
            // only after Apply has appeared and then after the draw button is usable again.
            return choices + "click=Draw in Revit;wait=Apply;click=Apply;wait=drawInRevitButton;";
        }

        /// <summary>One window's answer made of script steps and actions of the test's own, in order.</summary>
        private static Action<Form> Steps(params object[] parts) => form =>
        {
            foreach (object part in parts)
                if (part is string text) FormScript.Apply(form, text.TrimEnd(';')); else ((Action<Form>)part)(form);
        };

        private static List<Element> Runs(UIApplication ui)
            => SmartInsulationStorage.GetRunElements(Doc(ui)).OrderBy(e => e.Id.Value).ToList();

        /// <summary>
        /// Single throws if no window or more than one window is open, so this is only read while
        /// exactly one form is open.
        /// </summary>
        private static string Status(UIApplication ui) => ((Label)FormScript.Find(Application.OpenForms.OfType<SmartInsulationForm>().Single(), "statusLabel")).Text;

        [Fact]
        public void DrawCapturesThePostedLinesAndApplyTurnsThemIntoOneRegion()
        {
            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            // Points are in feet: 3 ft then 2 ft gives 5 ft, which is 1524 mm, the length behind
            // the dash count below.
            Run(ui, failures, Draw("", "p:0,0,0", "p:3,0,0", "p:3,2,0") + "close");
            Assert.Empty(failures);
            Assert.Contains("Created 1 connected insulation chain(s).", Host.Closed.Last());
            // The two drawn lines are gone; one waterproof region (its outline and 15 dashes along 1524 mm at 10 a metre) stands in the view, stamped.
            Assert.Empty(new FilteredElementCollector(Doc(ui)).OfClass(typeof(DetailLine)).Where(e => e.OwnerViewId.Value == 1));
            FilledRegion region = new FilteredElementCollector(Doc(ui)).OfClass(typeof(FilledRegion)).Cast<FilledRegion>().Single();
            Assert.Equal("ZENTANOR SI - Waterproof - Standard", Doc(ui).GetElement(region.GetTypeId()).Name);
            Assert.Equal(1, region.OwnerViewId.Value);
            // 16 is one outline plus 15 dashes; 1524 mm at 10 per metre is 15.24, taken as 15.
            Assert.Equal(16, region.GetBoundaries().Count);
            Assert.Equal("zentanor-waterproof-standard", SmartInsulationStorage.GetStoredTypeId(region));
            // Each posted segment adds its own Detail Line entry before the single entry that
            // converts them, so the undo history shows three entries in that order.
            Assert.Equal(new[] { "Detail Line", "Detail Line", "ZENTANOR Smart Insulation - Create Connected Chains" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void ApplyTypeRedrawsTheSelectedChainInTheChosenType()
        {
            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            // Runs at this point in the script, after Draw has applied, so it selects the chain
            // that was just created.
            Action<Form> select = form => ui.ActiveUIDocument.Selection.SetElementIds(Runs(ui).Select(e => e.Id).ToList());
            Run(ui, failures, Steps(Draw("", "p:0,0,0", "p:3,0,0"), select, "typeCombo=Thermal - 50 mm;click=Apply Type to Selection;wait=applyTypeButton;close"));
            Assert.Empty(failures);
            Assert.Contains("Changed the type of 1 selected chain(s).", Host.Closed.Last());
            // The region gave way to a thermal wave: a detail curve in the tool's own line style, selected.
            DetailCurve wave = Assert.IsType<DetailCurve>(Runs(ui).Single());
            // A thermal type is drawn as a spline wave, so the filled region from the default
            // waterproof type is replaced by a different element class.
            Assert.IsType<HermiteSpline>(wave.GeometryCurve);
            Assert.Equal("ZENTANOR SI - Thermal - 50 mm", wave.LineStyle.Name);
            Assert.Equal("zentanor-thermal-050", SmartInsulationStorage.GetStoredTypeId(wave));
            Assert.Equal(new[] { wave.Id }, ui.ActiveUIDocument.Selection.GetElementIds());
        }

        [Fact]
        public void SelectTypeFindsTheTypesChainsInTheViewOrTheWholeProject()
        {
            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            Run(ui, failures, Draw("", "p:0,0,0", "p:3,0,0") + "close");
            // The second chain is drawn in view 2, so the view-scoped search finds only it while
            // the project-wide search finds both.
            ui.ActiveUIDocument.ActiveView = (Autodesk.Revit.DB.View)Doc(ui).GetElement(new ElementId(2));
            string inView = null;
            Run(ui, failures, Steps(Draw("", "p:0,1,0", "p:3,1,0") + "click=Select Type in View;wait=selectTypeInViewButton",
                (Action<Form>)(form => inView = Status(ui)), "click=Select Type in Project;wait=selectTypeInProjectButton;close"));
            Assert.Empty(failures);
            Assert.StartsWith("Selected 1 element(s) of this type in the current view.", inView);
            Assert.Contains("Selected 2 element(s) of this type in the current document across all views.", Host.Closed.Last());
            // The final selection must be exactly both runs, sorted by id to match the order Runs
            // returns.
            Assert.Equal(Runs(ui).Select(e => e.Id), ui.ActiveUIDocument.Selection.GetElementIds().OrderBy(i => i.Value));
        }

        [Fact]
        public void JoinRebuildsTwoPreselectedRunsAsOneWithTheChosenCorner()
        {
            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            Action<Form> select = form => ui.ActiveUIDocument.Selection.SetElementIds(Runs(ui).Select(e => e.Id).ToList());
            // The first Draw sets the thermal type, and the window keeps it for the second Draw.
            // The second chain starts at 3.05,0.05, just off the first chain's end at 3,0. The
            // second argument answers the join dialog opened by the click.
            Run(ui, failures, Steps(Draw("typeCombo=Thermal - 50 mm;", "p:0,0,0", "p:3,0,0") + Draw("", "p:3.05,0.05,0", "p:3.05,2,0"), select,
                "click=Join Selected Runs;wait=joinRunsButton;close"), "joinShape=Fillet;joinRadius=200;click=Join");
            Assert.Empty(failures);
            Assert.Contains("Rebuilt both runs as one connected insulation element.", Host.Closed.Last());
            Element joined = Runs(ui).Single();
            Assert.True(SmartInsulationStorage.TryRead(joined, out SmartInsulationRunRecord record));
            Assert.Equal(2, record.Recipe.Parts.Count);
            // The asserts expect the dialog's Fillet choice to be stored as InsulationCorner.Round
            // on the second part, the part that enters the corner.
            Assert.Equal(InsulationCorner.Round, record.Recipe.Parts[1].EntryOptions.Corner);
            Assert.Equal(200, record.Recipe.Parts[1].EntryOptions.RadiusMillimeters);
        }

        [Fact]
        public void EditingATypeSavesTheLibraryAndRedrawsItsChains()
        {
            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            // The second step answers the type editor dialog, renaming the first type and setting
            // its width in millimetres.
            Run(ui, failures, Draw("", "p:0,0,0", "p:3,0,0") + "click=Edit Type;wait=editTypeButton;close", "editorNameInput=Membrane;editorWidthInput=40;click=Apply");
            Assert.Empty(failures);
            Assert.Contains("Type saved. Updated 1 linked chain(s).", Host.Closed.Last());
            SmartInsulationTypeDefinition saved = SmartInsulationTypeStorage.Load(Doc(ui)).Types.First();
            Assert.Equal("Membrane 40", saved.Name + " " + saved.WidthMillimeters);
            FilledRegion region = (FilledRegion)Runs(ui).Single();
            Assert.Equal("ZENTANOR SI - Membrane", Doc(ui).GetElement(region.GetTypeId()).Name);
            // The redrawn region is 40 mm wide: its outline spans 40 mm across the line.
            BoundingBoxXYZ box = region.get_BoundingBox(null);
            // The chain runs along x, so its width shows in the Y extent; feet times 304.8 gives
            // millimetres, and 40 mm is about 0.1312 ft.
            Assert.Equal(40, Math.Round((box.Max.Y - box.Min.Y) * 304.8, 6));
        }

        [Fact]
        public void ImportMergesTheTypesSavedInAnotherModelFile()
        {
            // Another model whose library holds a type of its own and one named as one of ours.
            UIApplication source = Host.Open(Model);
            // Both types are given one library, and the library's active type id is its second
            // argument.
            var library = new SmartInsulationTypeLibrary(new[]
            {
                new SmartInsulationTypeDefinition("roof-membrane", "Roof Membrane", SmartInsulationMode.Waterproofing, 4, 25, unchecked((int)0xFF3366CC)),
                new SmartInsulationTypeDefinition("other-100", "thermal - 100 MM", SmartInsulationMode.Thermal, 90, 10)
            }, "roof-membrane");
            // The library is written inside a transaction in the source document before SaveAs, so
            // the saved file carries it.
            using (Transaction t = new Transaction(Doc(source), "types")) { t.Start(); SmartInsulationTypeStorage.Save(Doc(source), library); t.Commit(); }
            string file = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".rvt");
            Doc(source).SaveAs(file);

            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            // The second step answers the open-file dialog by typing the path into its third combo
            // box.
            Run(ui, failures, "click=Import;wait=importTypesButton;close", "ComboBox[2]=" + file + ";click=Open");
            Assert.Empty(failures);
            Assert.Contains("Insulation types imported and saved in this Revit document.", Host.Closed.Last());
            SmartInsulationTypeLibrary merged = SmartInsulationTypeStorage.Load(Doc(ui));
            // The merged list keeps the four original types in order and appends only Roof
            // Membrane, so the differently cased thermal type is not added as a sixth entry.
            Assert.Equal("Waterproof - Standard|Thermal - 50 mm|Thermal - 75 mm|Thermal - 100 mm|Roof Membrane", string.Join("|", merged.Types.Select(x => x.Name)));
            Assert.Equal("roof-membrane", merged.ActiveTypeId);
            // Index 3 is Thermal - 100 mm, whose width stays 100 rather than taking the imported
            // 90.
            Assert.Equal(100, merged.Types[3].WidthMillimeters);
        }

        [Fact]
        public void DeletingATypeInUseAndApplyingWithoutAChainSelectedAreRefusedWithNothingChanged()
        {
            UIApplication ui = Host.Open(Model);
            var failures = new List<string>();
            // Both refusals happen in one window. Delete is refused because the drawn chain uses
            // the first type. Apply Type is refused because nothing is selected.
            Run(ui, failures, Draw("", "p:0,0,0", "p:3,0,0") + "click=Delete;wait=deleteTypeButton;click=Apply Type to Selection;wait=applyTypeButton;close");
            Assert.Equal(new[]
            {
                "Smart Insulation stopped safely: This type is used by existing insulation. Change those chains to another type before deleting it.",
                "Smart Insulation stopped safely: Select a Smart Insulation chain in Revit, choose its new project type, then use Apply Type to Selection."
            }, failures);
            // The window went back to the stored library, the chain and its type still there.
            Assert.Contains("Dashed ribbon", Host.Closed.Last());
            Assert.Equal("zentanor-waterproof-standard", SmartInsulationTypeStorage.Load(Doc(ui)).Types[0].Id);
            Assert.Single(Runs(ui));
            // Only the draw's entries are present, so neither refused action committed anything to
            // the document.
            Assert.Equal(new[] { "Detail Line", "ZENTANOR Smart Insulation - Create Connected Chains" }, Doc(ui).UndoHistory);
        }
    }
}
