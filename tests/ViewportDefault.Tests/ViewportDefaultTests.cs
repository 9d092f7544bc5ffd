/*
 * Tests the command that sets the project's default viewport type. Each test opens a model with
 * sheet 20 active, SELECTION in Model replaced by the selected element ids, and answers the
 * command's windows through Host.Run. ViewportPreferences keeps the chosen type and sampling
 * method in a settings file. Checks read the default type, the types of the placed viewports, the
 * undo history and that file.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.ViewportDefault;

namespace ViewportDefault.Tests
{
    public class ViewportDefaultTests
    {
        // Three viewport types (11 is the default), two views placed on sheet 20 as viewports 40 (type 11) and 41 (type 13).
        private const string Model = @"{
  ""Title"": ""Viewports"", ""ActiveViewId"": 20, ""Defaults"": { ""ViewportType"": 11 }, ""Selection"": [SELECTION],
  ""Elements"": [
    { ""$type"": ""ElementType"", ""Id"": 11, ""Name"": ""Title w Line"", ""Category"": ""OST_Viewports"", ""Parameters"": [ { ""Name"": ""Show Title"", ""BuiltIn"": -1005252, ""Value"": 1 } ] },
    { ""$type"": ""ElementType"", ""Id"": 12, ""Name"": ""No Title"", ""Category"": ""OST_Viewports"", ""Parameters"": [ { ""Name"": ""Show Title"", ""BuiltIn"": -1005252, ""Value"": 0 } ] },
    { ""$type"": ""ElementType"", ""Id"": 13, ""Name"": ""Title Only"", ""Category"": ""OST_Viewports"", ""Parameters"": [ { ""Name"": ""Show Title"", ""BuiltIn"": -1005252, ""Value"": 1 } ] },
    { ""$type"": ""ElementType"", ""Id"": 14, ""Name"": ""Wall type"", ""Category"": ""OST_Walls"" },
    { ""$type"": ""ViewPlan"", ""Id"": 30, ""Name"": ""Level 1"" },
    { ""$type"": ""ViewPlan"", ""Id"": 31, ""Name"": ""Level 2"" },
    { ""$type"": ""ViewSheet"", ""Id"": 20, ""Name"": ""Plans"", ""SheetNumber"": ""A101"" },
    { ""$type"": ""Viewport"", ""Id"": 40, ""Category"": ""OST_Viewports"", ""TypeId"": 11, ""ViewId"": 30, ""SheetId"": 20, ""OwnerViewId"": 20 },
    { ""$type"": ""Viewport"", ""Id"": 41, ""Category"": ""OST_Viewports"", ""TypeId"": 13, ""ViewId"": 31, ""SheetId"": 20, ""OwnerViewId"": 20 }
  ] }";

        /// <summary>
        /// The default empty selection leaves the JSON list empty.
        /// </summary>
        private static UIApplication Open(string selection = "") => Host.Open(Model.Replace("SELECTION", selection));
        private static long Default(UIApplication ui) => ui.ActiveUIDocument.Document.GetDefaultElementTypeId(ElementTypeGroup.ViewportType).Value;
        private static long TypeOf(UIApplication ui, long id) => ui.ActiveUIDocument.Document.GetElement(new ElementId(id)).GetTypeId().Value;

        [Fact]
        public void ChosenTypeFromTheSearchedListBecomesTheDefaultAndIsSaved()
        {
            UIApplication ui = Open();
            // The search text "No" narrows the list to "No Title" before Set default; "close"
            // answers the result window.
            var shown = Host.Run(() => ViewportDefaultCommand.RunFromPyRevit(ui), "search=No;click=Set default", "close");

            Assert.Equal(12, Default(ui));
            // Only the default changes: viewports 40 and 41 keep types 11 and 13.
            Assert.Equal(11, TypeOf(ui, 40));
            Assert.Equal(13, TypeOf(ui, 41));
            // The change is one undo step, with this name.
            Assert.Equal(new[] { "CPT - Viewport default" }, ui.ActiveUIDocument.Document.UndoHistory);
            // shown[1] is the second window shown, the result message.
            Assert.Contains("New default: No Title", shown[1]);
            string settings = File.ReadAllText(ViewportPreferences.FileName);
            // The type is stored in the settings file by its UniqueId.
            Assert.Contains(ui.ActiveUIDocument.Document.GetElement(new ElementId(12)).UniqueId, settings);
        }

        [Fact]
        public void TheListHoldsOnlyViewportTypesSortedByName()
        {
            UIApplication ui = Open();
            // Type 14 is of the walls category, so it is left out; the viewport types are ordered
            // by name.
            Assert.Equal(new[] { "No Title", "Title Only", "Title w Line" }, ViewportDefaultCommand.CollectTypes(ui.ActiveUIDocument.Document).Select(c => c.Name));
        }

        [Fact]
        public void SelectedViewportGivesItsTypeAndTheMethodIsRemembered()
        {
            // With viewport 41 selected, the Selection button takes its type 13, and the method
            // used is saved with the preferences.
            UIApplication ui = Open("41");
            Host.Run(() => ViewportDefaultCommand.RunFromPyRevit(ui), "click=Selection", "click=Set default", "close");

            Assert.Equal(13, Default(ui));
            Assert.Equal(SampleRequest.Selection, ViewportPreferences.Load().Method);
        }

        [Fact]
        public void PickedViewportGivesItsType()
        {
            UIApplication ui = Open();
            // Answers the next pick prompt with element 41.
            PickAnswers.Enqueue("e:41");
            Host.Run(() => ViewportDefaultCommand.RunFromPyRevit(ui), "click=Pick", "click=Set default", "close");

            Assert.Equal(13, Default(ui));
            Assert.Equal(SampleRequest.Pick, ViewportPreferences.Load().Method);
        }

        [Fact]
        public void SamplingErrorsStayInTheDialogAndLeaveTheProjectUnchanged()
        {
            // With two viewports selected the first window shown already carries the error; Cancel
            // ends the run.
            UIApplication ui = Open("40,41");
            var shown = Host.Run(() => ViewportDefaultCommand.RunFromPyRevit(ui), "click=Cancel");
            Assert.Contains("Select exactly one viewport", shown[0]);

            // With plan view 30 active, picking is refused because it needs an active sheet; the
            // error is in the second window shown.
            ui.ActiveUIDocument.ActiveView = (View)ui.ActiveUIDocument.Document.GetElement(new ElementId(30));
            shown = Host.Run(() => ViewportDefaultCommand.RunFromPyRevit(ui), "click=Pick", "click=Cancel");
            Assert.Contains("requires an active sheet", shown[1]);

            // Neither failed run changed the default or recorded an undo step.
            Assert.Equal(11, Default(ui));
            Assert.Empty(ui.ActiveUIDocument.Document.UndoHistory);
        }

        [Fact]
        public void CurrentDefaultChosenAgainMakesNoUndoStep()
        {
            UIApplication ui = Open();
            // Set default with no other choice applies type 11, already the default, so the
            // command reports that and records no undo step.
            var shown = Host.Run(() => ViewportDefaultCommand.RunFromPyRevit(ui), "click=Set default", "close");
            Assert.Contains("Already the project default", shown[1]);
            Assert.Empty(ui.ActiveUIDocument.Document.UndoHistory);
        }

        [Fact]
        public void SettingsWithAMethodOutOfRangeFallBackToPick()
        {
            // The settings folder may not exist yet in a fresh run, so it is created before the
            // file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(ViewportPreferences.FileName));
            // method="7" is outside the SampleRequest values; Load falls back to Pick and still
            // keeps the stored type.
            File.WriteAllText(ViewportPreferences.FileName, "<viewportDefault project=\"p\" type=\"t\" method=\"7\" />");
            ViewportPreferences p = ViewportPreferences.Load();
            Assert.Equal(SampleRequest.Pick, p.Method);
            Assert.Equal("t", p.Type);
        }
    }
}
