/*
 * Tests saving one element's graphic overrides in a view as a named preset and loading that preset
 * onto other elements, using a JSON model whose plan view 1 carries the overrides. Save and Load
 * run as commands through the host, with queued pick answers and a step script for their windows.
 * The preset library is stored as JSON in the model's extensible storage, so a reopened saved copy
 * reads the same presets. The load strength is static session state: SetStrength writes it by
 * reflection and Dispose resets it after each test. The merge policy, batch transaction
 * coordinator, availability check and module state export are also tested directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SeparatedModule;
using ZENTANOR.Tools.GraphicProperties;
using View = Autodesk.Revit.DB.View;

namespace GraphicProperties.Tests
{
    public class GraphicPropertiesTests : IDisposable
    {
        // Plan 1 (active) overrides door 20 (red dashed weight-6 lines, halftone, pink solid fill, 30 %
        // transparent) and wall 40 (blue lines, cut weight 9), and hides chair 23; group 30 holds door 21
        // and group 31, which holds chair 22; 5 is a template.
        private const string Model = @"{
  ""Title"": ""Graphics"", ""ActiveViewId"": VIEW, ""Selection"": [SELECTION],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"", ""HiddenIds"": [23], ""ElementOverrides"": {
        ""20"": { ""ProjectionLineColor"": { ""Red"": 255, ""Green"": 0, ""Blue"": 0 }, ""ProjectionLineWeight"": 6, ""ProjectionLinePatternId"": 3, ""Halftone"": true,
                ""SurfaceForegroundPatternId"": 2, ""SurfaceForegroundPatternColor"": { ""Red"": 255, ""Green"": 200, ""Blue"": 200 }, ""Transparency"": 30 },
        ""40"": { ""ProjectionLineColor"": { ""Red"": 0, ""Green"": 0, ""Blue"": 255 }, ""CutLineWeight"": 9 } } },
    { ""$type"": ""ViewPlan"", ""Id"": 5, ""Name"": ""Template"", ""IsTemplate"": true },
    { ""$type"": ""FillPatternElement"", ""Id"": 2, ""Name"": ""<Solid fill>"", ""IsSolidFill"": true },
    { ""$type"": ""LinePatternElement"", ""Id"": 3, ""Name"": ""Dash"" },
    { ""$type"": ""FamilyInstance"", ""Id"": 20, ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 21, ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 22, ""Category"": ""OST_Furniture"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 0, 0] } },
    { ""$type"": ""FamilyInstance"", ""Id"": 23, ""Category"": ""OST_Furniture"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [25, 0, 0] } },
    { ""$type"": ""Group"", ""Id"": 30, ""Category"": ""OST_IOSModelGroups"", ""MemberIds"": [21, 31], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [15, 0, 0] } },
    { ""$type"": ""Group"", ""Id"": 31, ""Category"": ""OST_IOSModelGroups"", ""MemberIds"": [22], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [20, 0, 0] } },
    { ""$type"": ""Element"", ""Id"": 40, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [50, 0, 0] } }
  ] }";

        /// <summary>
        /// Swaps the VIEW and SELECTION tokens in the model text for the active view id and the
        /// selected ids. The defaults open plan 1 with nothing selected.
        /// </summary>
        private static UIApplication Open(string selection = "", int view = 1) => Host.Open(Model.Replace("SELECTION", selection).Replace("VIEW", view.ToString()), "2022");
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static View Plan(UIApplication ui) => (View)Doc(ui).GetElement(new ElementId(1));
        /// <summary>
        /// Reads an element's overrides in plan 1, the view presets are saved from and loaded into.
        /// </summary>
        private static OverrideGraphicSettings Overrides(UIApplication ui, long id) => Plan(ui).GetElementOverrides(new ElementId(id));

        /// <summary>Sets the session's strength as the platform's strength choice does: by reflection, by member name.</summary>
        private static void SetStrength(string name)
        {
            // The type lookup throws if the session type is missing. The enum parse is
            // case-sensitive, so names must match the members exactly.
            Type session = typeof(GraphicPreset).Assembly.GetType("ZENTANOR.Tools.GraphicProperties.GraphicPropertiesSession", true, false);
            PropertyInfo property = session.GetProperty("Strength", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            property.SetValue(null, Enum.Parse(property.PropertyType, name, false), null);
        }

        /// <summary>
        /// Strength is static and would otherwise carry into the next test, so it is put back to
        /// Medium.
        /// </summary>
        public void Dispose() { SetStrength("Medium"); }

        /// <summary>
        /// Holds the message text from the last command run, copied out of the lambda in Run.
        /// </summary>
        private static string message;

        private static Result Run(UIApplication ui, IExternalCommand command, params object[] steps)
        {
            // Stays Failed if the host never runs the command.
            Result result = Result.Failed;
            Host.Run(() => { string text = ""; result = command.Execute(new ExternalCommandData(ui), ref text, new ElementSet()); message = text; }, steps);
            return result;
        }

        private static Result Save(UIApplication ui, long source, string name)
        {
            // The queued pick tells Save which element's overrides to capture.
            PickAnswers.Enqueue("e:" + source);
            return Run(ui, new SaveGraphicPropertiesCommand(), "presetName=" + name + ";click=Save");
        }

        [Fact]
        public void SaveKeepsThePickedElementsGraphicsAsANamedPresetInTheModel()
        {
            UIApplication ui = Open();
            // The name is stored trimmed, as Red door.
            Assert.Equal(Result.Succeeded, Save(ui, 20, " Red door "));
            Assert.Equal("ZENTANOR - Save Graphic Properties", Doc(ui).UndoHistory.Last());

            // Reopened from the saved file, the library is read from the model.
            string path = Path.Combine(Host.Folder, Guid.NewGuid().ToString("N") + ".json");
            // SaveAs writes the model to JSON, so a fresh document can be opened from the file.
            Doc(ui).SaveAs(path);
            GraphicPreset preset = GraphicPresetStorage.Load(Host.Open(File.ReadAllText(path), "2022").ActiveUIDocument.Document).Single();
            Assert.Equal("Red door", preset.Name);
            Assert.Equal("Doors", preset.SourceCategory);
            GraphicOverrideSnapshot s = preset.Snapshot;
            // The colour is red and marked as set rather than original.
            Assert.Equal(new object[] { 255, 0, 0, false }, new object[] { (int)s.ProjectionLineColor.Red, (int)s.ProjectionLineColor.Green, (int)s.ProjectionLineColor.Blue, s.ProjectionLineColor.IsOriginal });
            Assert.Equal("Dash", s.ProjectionLinePattern.Name);
            Assert.Equal("<Solid fill>", s.SurfaceForegroundPattern.Name);
            Assert.Equal(6, s.ProjectionLineWeight.Value);
            // Halftone was overridden on the door. The door had no cut weight override and was not
            // hidden, so those two fields stay original.
            Assert.True(s.Halftone.Value && !s.Halftone.IsOriginal && s.CutLineWeight.IsOriginal && s.Visible.IsOriginal);
        }

        [Fact]
        public void LoadGoesOnPickingUntilEscAndExpandsGroups()
        {
            UIApplication ui = Open();
            Save(ui, 20, "Red door");
            // The picks go to wall 40, then group 30, and the cancel ends the picking loop.
            PickAnswers.Enqueue("e:40", "e:30", "cancel");
            Assert.Equal(Result.Succeeded, Run(ui, new LoadGraphicPropertiesCommand(), "presetList=Red door;click=Load"));
            Assert.Contains("Strength: Medium", Host.Closed.Single());
            // Group 30 expands to its members: door 21 directly and chair 22 through nested group
            // 31.
            foreach (long id in new long[] { 40, 21, 22 })
            {
                Assert.Equal(255, Overrides(ui, id).ProjectionLineColor.Red);
                Assert.Equal(30, Overrides(ui, id).Transparency);
            }
            // The group element itself receives no overrides.
            Assert.False(Overrides(ui, 30).Halftone);
            // Each accepted pick is its own Load step, two in all.
            Assert.Equal(2, Doc(ui).UndoHistory.Count(step => step == "ZENTANOR - Load Graphic Properties"));

            // With elements selected, the preset goes onto them without picking.
            ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(23) });
            // Chair 23 is selected, so Load applies to it without picking, even though it is
            // hidden in the view.
            Assert.Equal(Result.Succeeded, Run(ui, new LoadGraphicPropertiesCommand(), "click=Load"));
            Assert.True(Overrides(ui, 23).Halftone);
        }

        [Theory]
        [InlineData("Low", 0, 9, true)]
        [InlineData("Medium", 255, 9, true)]
        [InlineData("High", 255, -1, false)]
        public void TheStrengthDecidesWhatIsCopied(string strength, int red, int cutWeight, bool chairHidden)
        {
            // Wall 40 and hidden chair 23 are selected, so Load applies straight to them.
            UIApplication ui = Open("40, 23");
            Save(ui, 20, "Red door");
            SetStrength(strength);
            Run(ui, new LoadGraphicPropertiesCommand(), "click=Load");
            Assert.Contains("Strength: " + strength, Host.Closed.Single());
            OverrideGraphicSettings wall = Overrides(ui, 40);
            // Red replaces the wall's blue at Medium and High. At Low the wall keeps its own
            // override, so red stays 0.
            Assert.Equal(red, wall.ProjectionLineColor.Red);
            // The source has no cut weight override. Low and Medium keep the wall's 9, while High
            // copies the unset value and clears it to -1.
            Assert.Equal(cutWeight, wall.CutLineWeight);
            // Halftone is set on the source and unset on the wall, so every strength copies it.
            Assert.True(wall.Halftone);
            // The source door is visible with no override, and only High copies that, which
            // unhides the chair.
            Assert.Equal(chairHidden, Doc(ui).GetElement(new ElementId(23)).IsHidden(Plan(ui)));
        }

        [Theory]
        [InlineData("Low", false, true, true)]
        [InlineData("Low", false, false, false)]
        [InlineData("Medium", false, false, true)]
        [InlineData("Medium", true, false, false)]
        [InlineData("High", true, false, true)]
        public void TheMergePolicyProtectsReplacesOrMatches(string strength, bool sourceIsOriginal, bool targetIsOriginal, bool copied)
        {
            // Low copies only onto a target still at its original value. Medium copies whatever
            // the source overrides. High copies even a source value that is original.
            Assert.Equal(copied, GraphicPropertiesMergePolicy.ShouldCopy((GraphicLoadStrength)Enum.Parse(typeof(GraphicLoadStrength), strength), sourceIsOriginal, targetIsOriginal));
        }

        [Fact]
        public void TheLibraryRoundTripsMergesByNameAndIsNeverOverwrittenWhenUnreadable()
        {
            UIApplication ui = Open();
            Save(ui, 20, "Red door");
            Save(ui, 40, "Blue wall");
            // The name matches Red door when case is ignored, so it replaces that preset. The
            // preset takes the new spelling and now holds the wall's cut weight 9.
            Assert.Equal(Result.Succeeded, Save(ui, 40, "RED DOOR"));
            Assert.Contains("This name already exists. Save will replace its stored source state.", Host.Closed.Single());
            IList<GraphicPreset> presets = GraphicPresetStorage.Load(Doc(ui));
            Assert.Equal(new[] { "Blue wall", "RED DOOR" }, presets.Select(p => p.Name));
            Assert.Equal(9, presets[1].Snapshot.CutLineWeight.Value);

            GraphicPresetLibrary library = GraphicPresetLibraryCodec.CreateEmpty();
            foreach (GraphicPreset preset in presets) GraphicPresetLibraryCodec.Merge(library, preset);
            string json = GraphicPresetLibraryCodec.Serialize(library);
            // Serializing, reading back and serializing again must give identical JSON.
            Assert.Equal(json, GraphicPresetLibraryCodec.Serialize(GraphicPresetLibraryCodec.DeserializeExisting(json)));
            // An unknown schema version and truncated JSON are both refused with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => GraphicPresetLibraryCodec.DeserializeExisting(json.Replace("\"SchemaVersion\":1", "\"SchemaVersion\":2")));
            Assert.Throws<InvalidDataException>(() => GraphicPresetLibraryCodec.DeserializeExisting(json.Substring(0, json.Length / 2)));

            Element info = Doc(ui).ProjectInformation;
            // Looks up the schema the library is stored under on project information, so its field
            // can be overwritten with broken JSON.
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(new Guid("8D7E5C91-89C8-4D71-86A7-8C0E06362C15"));
            var entity = info.GetEntity(schema);
            entity.Set(schema.GetField("PresetLibraryJson"), "{ broken");
            using (Transaction t = new Transaction(Doc(ui), "Break")) { t.Start(); info.SetEntity(entity); t.Commit(); }
            PickAnswers.Enqueue("e:20");
            // Save fails rather than replace an unreadable library, and the stored text stays
            // exactly as it was.
            Assert.Equal(Result.Failed, Run(ui, new SaveGraphicPropertiesCommand()));
            Assert.Contains("could not be read and was left unchanged", message);
            Assert.Equal("{ broken", info.GetEntity(schema).Get<string>(schema.GetField("PresetLibraryJson")));
        }

        [Fact]
        public void ACapturedStateLoadedAtHighStrengthIsTheSameStateAndEachElementIsLoadedOnce()
        {
            UIApplication ui = Open();
            Document document = Doc(ui);
            GraphicPreset preset = GraphicPropertiesService.CapturePreset(document, Plan(ui), document.GetElement(new ElementId(20)), "Red");
            // Group 30 yields 21, and through 31 it yields 22. Element 22 and group 31 are also
            // listed directly, yet each element is loaded once, so 21, 22 and 40 give 3.
            int loaded = GraphicPropertiesService.ApplyBatch(document, Plan(ui), new[] { new ElementId(30), new ElementId(22), new ElementId(31), new ElementId(40) }, preset, GraphicLoadStrength.High);
            Assert.Equal(3, loaded);
            // At High every field is copied, so each target's overrides equal the source door's
            // field by field, and the wall loses its cut weight 9.
            string expected = State(Overrides(ui, 20));
            foreach (long id in new long[] { 21, 22, 40 }) Assert.Equal(expected, State(Overrides(ui, id)));
            // An empty target list loads nothing.
            Assert.Equal(0, GraphicPropertiesService.ApplyBatch(document, Plan(ui), new ElementId[0], preset, GraphicLoadStrength.High));
        }

        /// <summary>
        /// Renders every public property of the settings by reflection into one string, so two
        /// override states compare with a single equality.
        /// </summary>
        private static string State(OverrideGraphicSettings settings)
            => string.Join(";", typeof(OverrideGraphicSettings).GetProperties().Select(p => p.Name + "=" + Describe(p.GetValue(settings))));
        /// <summary>
        /// Colours print as RGB, or as none when invalid; other values go through Convert.ToString.
        /// </summary>
        private static string Describe(object value) => value is Color c ? (c.IsValid ? c.Red + "," + c.Green + "," + c.Blue : "none") : Convert.ToString(value);

        /// <summary>
        /// A fake batch transaction that logs each call in order. Its Start field lets a test make
        /// the batch start report an error.
        /// </summary>
        private sealed class Recorder : IGraphicBatchTransaction
        {
            public readonly List<string> Calls = new List<string>();
            public GraphicTransactionState Start = GraphicTransactionState.Started;
            private GraphicTransactionState Log(string call, GraphicTransactionState state) { Calls.Add(call); return state; }
            public GraphicTransactionState StartBatch() => Log("batch", Start);
            public GraphicTransactionState StartItem() => Log("item", GraphicTransactionState.Started);
            public GraphicTransactionState CommitItem() => Log("commit", GraphicTransactionState.Committed);
            public GraphicTransactionState RollBackItem() => Log("rollback", GraphicTransactionState.RolledBack);
            public GraphicTransactionState CommitBatch() => Log("commit batch", GraphicTransactionState.Committed);
            public GraphicTransactionState RollBackBatch() => Log("rollback batch", GraphicTransactionState.RolledBack);
            public void Dispose() { }
        }

        [Fact]
        public void AFailedElementIsRolledBackAloneAndABatchThatLoadedNothingWhole()
        {
            Recorder some = new Recorder();
            // Item 1 succeeds and commits. Item 2 throws, and only its own transaction is rolled
            // back, so the batch commits with 1 loaded.
            Assert.Equal(1, GraphicTransactionCoordinator.ApplyBatch(new[] { 1, 2 }, some, n => n == 1 ? true : throw new InvalidOperationException()));
            Assert.Equal("batch item commit item rollback commit batch", string.Join(" ", some.Calls));
            Recorder none = new Recorder();
            // With nothing loaded, the item and then the whole batch are rolled back and 0 is
            // returned.
            Assert.Equal(0, GraphicTransactionCoordinator.ApplyBatch(new[] { 1 }, none, n => false));
            Assert.Equal("batch item rollback rollback batch", string.Join(" ", none.Calls));
            // A batch whose start reports an error throws instead of running items.
            Assert.Throws<InvalidOperationException>(() => GraphicTransactionCoordinator.ApplyBatch(new[] { 1 }, new Recorder { Start = GraphicTransactionState.Error }, n => true));
        }

        [Fact]
        public void ViewsThatTakeNoOverridesAreRefused()
        {
            // View 5 is a template, which takes no overrides.
            UIApplication ui = Open("", 5);
            Assert.False(new GraphicPropertiesAvailability().IsCommandAvailable(ui, new CategorySet()));
            Assert.Equal(Result.Cancelled, Run(ui, new SaveGraphicPropertiesCommand()));
            Assert.Equal("Open a project view that allows graphic overrides.", message);
            // Plan 1 is available, but Load still cancels because no preset has been saved yet.
            Assert.True(new GraphicPropertiesAvailability().IsCommandAvailable(Open(), new CategorySet()));
            Assert.Equal(Result.Cancelled, Run(Open(), new LoadGraphicPropertiesCommand()));
            Assert.Equal("This project has no saved graphic presets. Save one first.", message);
        }

        [Fact]
        public void TheStrengthIsCarriedAsModuleState()
        {
            SetStrength("High");
            // The strength travels in the exported state: exported at High and imported over Low,
            // it restores High.
            ZentanorModuleStateEnvelope state = new ZentanorSeparatedToolModule().ExportState();
            SetStrength("Low");
            new ZentanorSeparatedToolModule().ImportState(state);
            Assert.Equal(GraphicLoadStrength.High, GraphicPropertiesSession.Strength);
            // Altering the payload entry at index 1 makes import throw and leaves the strength
            // unchanged.
            state.Payload[1] = 7;
            Assert.Throws<InvalidDataException>(() => new ZentanorSeparatedToolModule().ImportState(state));
            Assert.Equal(GraphicLoadStrength.High, GraphicPropertiesSession.Strength);
        }
    }
}
