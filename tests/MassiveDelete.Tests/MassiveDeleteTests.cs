/*
 * Tests the mass-delete command through its window against a JSON stub model. Each test runs the
 * command with scripted steps for the main window and further step lists for each window that
 * follows. It then checks which candidate ids are gone, along with the preview text and the undo
 * history. The command keeps the last run's choices in a static field, which the constructor
 * clears so tests don't see each other's choices; one theory relies on that field across two runs
 * of its own. Choices can also be exported to a JSON file and imported again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using RevitHost;
using TestSupport;
using Xunit;

namespace MassiveDelete.Tests
{
    public class MassiveDeleteTests
    {
        // Walls 20 (selected), 21 (hidden in plan 30), 22 (pinned) of type 12; door 23; group 25 holding
        // chair 24; notes 40 (plan 30, selected) and 43 (owned by unused template 33); dimension 42 on
        // walls 20 and 21. Unused: dimension type 11 (10 is the default), wall type 13, template 33,
        // selection filter 35 (filter 34 is applied to plan 30).
        private const string Model = @"{ ""ActiveViewId"": 30, ""Selection"": [20, 40], ""Defaults"": { ""DimensionType"": 10 }, ""Elements"": [
  { ""$type"": ""DimensionType"", ""Id"": 10, ""Name"": ""Linear"", ""Category"": ""OST_Dimensions"" },
  { ""$type"": ""DimensionType"", ""Id"": 11, ""Name"": ""Linear 5"", ""Category"": ""OST_Dimensions"" },
  { ""$type"": ""ElementType"", ""Id"": 12, ""Name"": ""Generic 200"", ""Category"": ""OST_Walls"" },
  { ""$type"": ""ElementType"", ""Id"": 13, ""Name"": ""Generic 300"", ""Category"": ""OST_Walls"" },
  { ""$type"": ""ViewPlan"", ""Id"": 30, ""Name"": ""Level 1"", ""HiddenIds"": [21], ""Filters"": [ { ""FilterId"": 34 } ] },
  { ""$type"": ""ViewPlan"", ""Id"": 33, ""Name"": ""Old template"", ""IsTemplate"": true },
  { ""$type"": ""ParameterFilterElement"", ""Id"": 34, ""Name"": ""Walls"" },
  { ""$type"": ""SelectionFilterElement"", ""Id"": 35, ""Name"": ""Old set"" },
  { ""$type"": ""Element"", ""Id"": 20, ""Category"": ""OST_Walls"", ""TypeId"": 12, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
  { ""$type"": ""Element"", ""Id"": 21, ""Category"": ""OST_Walls"", ""TypeId"": 12, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 0, 0] } },
  { ""$type"": ""Element"", ""Id"": 22, ""Category"": ""OST_Walls"", ""TypeId"": 12, ""Pinned"": true, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 0, 0] } },
  { ""$type"": ""FamilyInstance"", ""Id"": 23, ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 0, 0] } },
  { ""$type"": ""FamilyInstance"", ""Id"": 24, ""Category"": ""OST_Furniture"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 5, 0] } },
  { ""$type"": ""Group"", ""Id"": 25, ""Category"": ""OST_IOSModelGroups"", ""MemberIds"": [24], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 5, 0] } },
  { ""$type"": ""TextNote"", ""Id"": 40, ""Category"": ""OST_TextNotes"", ""OwnerViewId"": 30 },
  { ""$type"": ""TextNote"", ""Id"": 43, ""Category"": ""OST_TextNotes"", ""OwnerViewId"": 33 },
  { ""$type"": ""Dimension"", ""Id"": 42, ""Category"": ""OST_Dimensions"", ""TypeId"": 10, ""OwnerViewId"": 30, ""Curve"": { ""$type"": ""Line"", ""Origin"": [0, -3, 0], ""Direction"": [1, 0, 0] },
    ""References"": [ { ""ElementId"": 20 }, { ""ElementId"": 21 } ] } ] }";

        /// <summary>
        /// Every id a run may delete. Default dimension type 10, wall type 12, plan 30 and applied
        /// filter 34 are left out, so they are never reported as deleted.
        /// </summary>
        private static readonly long[] Candidates = { 11, 13, 20, 21, 22, 23, 24, 25, 33, 35, 40, 42, 43 };

        // Each test starts without a previous run's choices.
        public MassiveDeleteTests() { typeof(MassiveDeleteCommand).GetField("lastOptions", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null); }

        private static Result Run(UIApplication ui, out List<string> shown, params object[] steps)
        {
            // Stays Failed if the lambda never assigns a result.
            Result result = Result.Failed;
            // The message and element set are throwaways; the command's result is caught inside
            // the lambda.
            shown = Host.Run(() => { string message = ""; result = new MassiveDeleteCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            return result;
        }

        /// <summary>
        /// An id counts as deleted once the document no longer returns an element for it; the order
        /// follows Candidates.
        /// </summary>
        private static long[] Deleted(UIApplication ui) => Candidates.Where(id => ui.ActiveUIDocument.Document.GetElement(new ElementId(id)) == null).ToArray();
        /// <summary>
        /// Takes the last preview text, so a later preview replaces an earlier one.
        /// </summary>
        private static string Preview(List<string> shown) => shown.Last(s => s.Contains("Preview: "));

        [Fact]
        public void TheDefaultsDeleteEveryUnpinnedPlacedElementInOneStep()
        {
            UIApplication ui = Host.Open(Model);
            // The first step list drives the main window; "close" answers the window shown after
            // the run.
            Result result = Run(ui, out List<string> shown, "click=Preview;show;click=Run", "close");

            Assert.Equal(Result.Succeeded, result);
            // Seven matches, four model and three non-model; without cleanup, the unused types,
            // template and filters count for nothing.
            Assert.Contains("Preview: 7 elements match.\nModel: 4; Non-model: 3; Cleanup: 0;", Preview(shown).Replace("\r", ""));
            // Every unpinned placed element goes, including chair 24 inside group 25 and note 43
            // owned by template 33, so eight ids vanish while pinned wall 22 stays.
            Assert.Equal(new long[] { 20, 21, 23, 24, 25, 40, 42, 43 }, Deleted(ui));
            Assert.Contains("Deleted: 8 element(s).", shown.Last());
            // The whole delete is one undo entry.
            Assert.Equal(new[] { "ZENTANOR - Massive Delete" }, ui.ActiveUIDocument.Document.UndoHistory);
        }

        /// <summary>
        /// Entire model with pinned adds wall 22. Active view drops wall 21, hidden in plan 30, and
        /// note 43, owned by template 33. Current selection deletes wall 20, note 40 and dimension
        /// 42, which references wall 20.
        /// </summary>
        [Theory]
        [InlineData("Entire model", true, new long[] { 20, 21, 22, 23, 24, 25, 40, 42, 43 })]
        [InlineData("Active view", false, new long[] { 20, 23, 24, 25, 40, 42 })]
        [InlineData("Current selection", false, new long[] { 20, 40, 42 })]
        public void TheScopeAndThePinnedChoiceDecideWhatGoes(string scope, bool pinned, long[] deleted)
        {
            UIApplication ui = Host.Open(Model);
            // Controls are set by name before Preview and Run.
            Run(ui, out _, "scopeComboBox=" + scope + ";includePinnedCheckBox=" + pinned + ";click=Preview;click=Run", "close");
            Assert.Equal(deleted, Deleted(ui));

            // The next run opens with these choices.
            Run(ui, out _, (Action<System.Windows.Forms.Form>)(form => { Assert.Equal(scope, FormScript.Find(form, "scopeComboBox").Text); Assert.Equal(pinned, ((System.Windows.Forms.CheckBox)FormScript.Find(form, "includePinnedCheckBox")).Checked); form.Close(); }));
        }

        [Fact]
        public void CleanupIsPreviewedWithItsDependentsRolledBackThenDeleted()
        {
            UIApplication ui = Host.Open(Model);
            // Clear Selection unticks the default choices, so only the two cleanup groups ticked
            // with Space remain; the two close steps answer the cleanup preview and the final
            // report.
            Run(ui, out List<string> shown, "click=Clear Selection;cleanupTree=Walls (1);key=Space;cleanupTree=View templates (1);key=Space;click=Preview;show;click=Run", "close", "close");

            // Wall type 13 and template 33 are listed, with one dependent.
            Assert.Contains("Unused types | Walls: 1\nReview required | View templates: 1\nElements Revit would delete with them: 1.", shown.Single(w => w.Contains("Optional Cleanup Preview")).Replace("\r", ""));
            Assert.Contains("Model: 0; Non-model: 0; Cleanup: 2; Cleanup dependents: 1.", Preview(shown));
            // Note 43, owned by template 33, goes with it as that dependent.
            Assert.Equal(new long[] { 13, 33, 43 }, Deleted(ui));
            Assert.Equal(new[] { "ZENTANOR - Massive Delete" }, ui.ActiveUIDocument.Document.UndoHistory);
        }

        [Fact]
        public void CleanupCountsOnlyForTheEntireModelAndRunNeedsACurrentPreview()
        {
            UIApplication ui = Host.Open(Model);
            // The first preview runs in Active view scope and shows the message at shown[1]; the
            // second, in Entire model scope, counts the filter. The pinned box then changes after
            // the last preview, and Run ends with Cancel.
            Result result = Run(ui, out List<string> shown,
                "click=Clear Selection;cleanupTree=View filters (1);key=Space;scopeComboBox=Active view;click=Preview;scopeComboBox=Entire model;click=Preview;includePinnedCheckBox=true;click=Run;click=Cancel", "close", "close");

            Assert.Contains("Select at least one existing category or file.", shown[1]);
            Assert.Contains("View filters: 1", shown[2]);
            // The run reports Cancelled and nothing is deleted.
            Assert.Equal(Result.Cancelled, result);
            Assert.Empty(Deleted(ui));
        }

        [Fact]
        public void SelectionsAreExportedAndImportedNamingWhatThisModelLacks()
        {
            string file = Path.Combine(Host.Folder, "selections.json");
            // File.Delete does nothing when the file is absent, so each run starts without an old
            // export.
            File.Delete(file);
            UIApplication ui = Host.Open(Model);
            // Unticks text notes, exports, then cancels the main window; the second step list
            // fills ComboBox[2] of the save dialog with the path and saves.
            Run(ui, out _, "nonModelTree=TextNotes (2);key=Space;click=Export Selections;click=Cancel", "ComboBox[2]=" + file + ";click=Save", "close");
            string exported = File.ReadAllText(file);
            // The remaining default choices are exported, and the text notes are not among them.
            Assert.Contains(@"""selections"":[""annotation:OST_Dimensions"",""model:OST_Doors"",""model:OST_IOSModelGroups"",""model:OST_Walls""]", exported);

            // Walls are swapped for stairs, which this model lacks, plus the view-filters cleanup
            // group.
            File.WriteAllText(file, exported.Replace("\"model:OST_Walls\"", "\"model:OST_Stairs\",\"cleanup:view-filters\""));
            Run(ui, out List<string> shown, "click=Import Selections;show;click=Preview;click=Run", "ComboBox[2]=" + file + ";click=Open", "close", "close");
            // Of five entries, four are imported and stairs is reported absent.
            Assert.Contains("Imported: 4 selections; absent from this model: 1.", shown.Single(w => w.Contains("Imported: ")));
            // Walls are no longer chosen and stay. Door 23, group 25 with chair 24, dimension 42
            // and unused selection filter 35 go.
            Assert.Equal(new long[] { 23, 24, 25, 35, 42 }, Deleted(ui));
        }
    }
}
