/*
 * Tests for the floor layers command run against a JSON Revit model of three floors, two floor tag
 * families and an existing tag. Each Run scripts the command's windows in order. The tests then
 * check the layer text written into parameters, the tags added beyond tag 40, and the closing
 * message. The constructor clears the session option statics, so options stored by one test cannot
 * leak into the next. The module-state tests export and import those options. LegacyPayload builds
 * a schema 1 byte payload by hand to test migration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.Modules;
using Zalnetra.QuasaLin.SeparatedModule;

namespace FloorLayersTags.Tests
{
    public class FloorLayersTagsTests
    {
        // Floor 20 (Slab 250: screed 50 mm on concrete 150 mm), 21 (Slab 200: concrete 200 mm, tagged
        // in plan 1 by tag 40), 22 (Generic, no layers); plan 2 hides 20. Family 30 is the ZALNETRA
        // floor tag (it labels BRIVOTO_FLOOR LAYERS), 32 a plain floor tag.
        private const string Model = @"{
  ""Title"": ""Floors"", ""ActiveViewId"": 1,
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"" },
    { ""$type"": ""ViewPlan"", ""Id"": 2, ""Name"": ""Level 2"", ""HiddenIds"": [20] },
    { ""$type"": ""Material"", ""Id"": 100, ""Name"": ""Concrete"", ""Parameters"": [
      { ""Name"": ""Description"", ""BuiltIn"": -1010105, ""Value"": ""Reinforced concrete"" }, { ""Name"": ""Comments"", ""BuiltIn"": -1010106, ""Value"": ""C30/37"" } ] },
    { ""$type"": ""Material"", ""Id"": 101, ""Name"": ""Screed"", ""Parameters"": [ { ""Name"": ""Description"", ""BuiltIn"": -1010105, ""Value"": ""Cement screed"" } ] },
    { ""$type"": ""FloorType"", ""Id"": 10, ""Name"": ""Slab 250"", ""Layers"": [ { ""MaterialId"": 101, ""Width"": 0.164041994750656 }, { ""MaterialId"": 100, ""Width"": 0.492125984251969 } ] },
    { ""$type"": ""FloorType"", ""Id"": 11, ""Name"": ""Generic 300"" },
    { ""$type"": ""FloorType"", ""Id"": 12, ""Name"": ""Slab 200"", ""Layers"": [ { ""MaterialId"": 100, ""Width"": 0.656167979002625 } ],
      ""Parameters"": [ { ""Name"": ""Type Layers"", ""Guid"": ""9e8d7c6b-5a49-4382-a1b0-c9d8e7f6a5b4"", ""Value"": """" } ] },
    { ""$type"": ""Floor"", ""Id"": 20, ""TypeId"": 10, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [0, 0, 0] }, ""Parameters"": [
      { ""Name"": ""BRIVOTO_FLOOR LAYERS"", ""Guid"": ""7b1d2c4e-0f3a-4b8e-9c61-2a5d8e3f4b10"", ""Value"": """" } ] },
    { ""$type"": ""Floor"", ""Id"": 21, ""TypeId"": 12, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [40, 0, 0] }, ""Parameters"": [
      { ""Name"": ""BRIVOTO_FLOOR LAYERS"", ""Guid"": ""7b1d2c4e-0f3a-4b8e-9c61-2a5d8e3f4b10"", ""Value"": """" },
      { ""Name"": ""Layer Note"", ""Guid"": ""c4b3a291-8f7e-4d6c-b5a4-93827160f5e4"", ""Value"": """" } ] },
    { ""$type"": ""Floor"", ""Id"": 22, ""TypeId"": 11, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [80, 0, 0] }, ""Parameters"": [
      { ""Name"": ""BRIVOTO_FLOOR LAYERS"", ""Guid"": ""7b1d2c4e-0f3a-4b8e-9c61-2a5d8e3f4b10"", ""Value"": ""old"" } ] },
    { ""$type"": ""Family"", ""Id"": 30, ""Name"": ""ZALNETRA Floor Layers Tag"", ""Category"": ""OST_FloorTags"", ""FamilyDocument"": { ""IsFamilyDocument"": true,
      ""Elements"": [ { ""$type"": ""SharedParameterElement"", ""Id"": 1, ""Name"": ""BRIVOTO_FLOOR LAYERS"", ""Guid"": ""7b1d2c4e-0f3a-4b8e-9c61-2a5d8e3f4b10"" } ] } },
    { ""$type"": ""FamilySymbol"", ""Id"": 31, ""Name"": ""Layers"", ""FamilyName"": ""ZALNETRA Floor Layers Tag"", ""FamilyId"": 30, ""Category"": ""OST_FloorTags"" },
    { ""$type"": ""Family"", ""Id"": 32, ""Name"": ""Floor Tag"", ""Category"": ""OST_FloorTags"", ""FamilyDocument"": { ""IsFamilyDocument"": true } },
    { ""$type"": ""FamilySymbol"", ""Id"": 33, ""Name"": ""Standard"", ""FamilyName"": ""Floor Tag"", ""FamilyId"": 32, ""Category"": ""OST_FloorTags"" },
    { ""$type"": ""IndependentTag"", ""Id"": 40, ""Category"": ""OST_FloorTags"", ""TypeId"": 33, ""OwnerViewId"": 1, ""TaggedIds"": [21], ""TagHeadPosition"": [40, 0, 0] }
  ] }";

        /// <summary>
        /// xUnit creates a new instance for every test, so this reset runs before each one.
        /// </summary>
        public FloorLayersTagsTests()
        {
            ZalnetraSessionSettings.LastFloorLayersOptions = null;
            ZalnetraSessionSettings.LastFloorTagPlacementOptions = null;
        }

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        /// <summary>
        /// This reads the string value of the named parameter; the default name is the one the
        /// floors carry in the model.
        /// </summary>
        private static string Value(UIApplication ui, int id, string name = "BRIVOTO_FLOOR LAYERS") => Doc(ui).GetElement(new ElementId(id)).LookupParameter(name).AsString();

        private static Result Run(UIApplication ui, params object[] steps)
        {
            Result result = Result.Failed;
            // Each step string is handed to Host.Run in order. The command's message output is
            // ignored.
            Host.Run(() => { string message = ""; result = new FloorLayersCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            return result;
        }

        /// <summary>The floor tags placed by the run: "view:floor:type".</summary>
        private static string[] Tags(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(IndependentTag)).Cast<IndependentTag>()
            .Where(tag => tag.Id.Value != 40).Select(tag => tag.OwnerViewId.Value + ":" + tag.GetTaggedReferences()[0].ElementId.Value + ":" + tag.GetTypeId().Value).ToArray();

        [Fact]
        public void EachLayeredFloorGetsItsLayerTextAndFloorsWithoutLayersAreLeft()
        {
            UIApplication ui = Host.Open(Model);
            // Without the tag option, only the layer text is written.
            Assert.Equal(Result.Succeeded, Run(ui, "click=Update", "close"));
            // Layers are joined by newlines and fields by " | ". The screed has no Comments, so it
            // gets only its description and thickness.
            Assert.Equal("Cement screed | 50 mm\nReinforced concrete | C30/37 | 150 mm", Value(ui, 20));
            Assert.Equal("Reinforced concrete | C30/37 | 200 mm", Value(ui, 21));
            // Floor 22's type has no layers, so its old value remains and it is counted under
            // floors without layers.
            Assert.Equal("old", Value(ui, 22));
            Assert.Contains("Floors written: 2\nFloors without layers: 1", Host.Closed.Last().Replace("\r", ""));
            Assert.Equal("ZALNETRA - Floor Layers Tags", Doc(ui).UndoHistory.Last());
            Assert.Empty(Tags(ui));
        }

        /// <summary>
        /// Default case: view 1 skips floor 21 because tag 40 already tags it there, and view 2
        /// hides floor 20, so family 31 tags the rest. The second case uses the plain tag 33
        /// without skipping. The third deletes family 30, so nothing is placed.
        /// </summary>
        [Theory]
        [InlineData("", new[] { "1:20:31", "1:22:31", "2:21:31", "2:22:31" })]
        [InlineData("Use ZALNETRA floor tag family=false;Tag type=Floor Tag: Standard;Skip floors already tagged in a view=false", new[] { "1:20:33", "1:21:33", "1:22:33", "2:21:33", "2:22:33" })]
        [InlineData("delete family 30", new string[0])]
        public void FloorsOfTheChosenTypesAreTaggedInTheChosenViews(string steps, string[] expected)
        {
            UIApplication ui = Host.Open(Model);
            if (steps.StartsWith("delete"))
            {
                // The deletion needs its own committed transaction. The step text is then cleared
                // so that no option steps run.
                using (Transaction delete = new Transaction(Doc(ui), "Delete")) { delete.Start(); Doc(ui).Delete(new ElementId(30)); delete.Commit(); }
                steps = "";
            }
            Run(ui, "Add floor tags in selected views=true;click=Update", "Views=Level 2;" + steps + ";click=Place tags", "close");
            Assert.Equal(expected, Tags(ui));
            Assert.Contains(expected.Length == 0 ? "the ZALNETRA floor tag family is not loaded" : "Tags placed: " + expected.Length, Host.Closed.Last());
            // The layer text is written whether or not tags are placed.
            Assert.Equal("Reinforced concrete | C30/37 | 200 mm", Value(ui, 21));
        }

        [Theory]
        [InlineData("Units=File units (Millimeters)", "Reinforced concrete | C30/37 | 200 mm")]
        [InlineData("Units=Meters;Thickness location=Start", "0.200 m | Reinforced concrete | C30/37")]
        [InlineData("Units=Feet;Decimals=2;Add unit label=false;Material info 02=(None);Separator=/", "Reinforced concrete/0.66")]
        [InlineData("Units=Inches;Add layer thickness=false", "Reinforced concrete | C30/37")]
        public void LayerTextFollowsTheUnitDecimalsLabelAndPlacement(string steps, string expected)
        {
            UIApplication ui = Host.Open(Model);
            Run(ui, steps + ";click=Update", "close");
            Assert.Equal(expected, Value(ui, 21));
        }

        [Theory]
        [InlineData("Layer Note (instance)", 21, "Layer Note")]
        [InlineData("Type Layers (type)", 12, "Type Layers")]
        public void AnExistingSharedParameterIsWrittenWhereItIsBound(string choice, int holder, string name)
        {
            UIApplication ui = Host.Open(Model);
            // An existing parameter is chosen instead of the default one: instance Layer Note on
            // floor 21, or type Type Layers on type 12.
            Run(ui, "Use existing project shared parameter=true;Project parameter=" + choice + ";click=Update", "close");
            Assert.Equal("Reinforced concrete | C30/37 | 200 mm", Value(ui, holder, name));
            // The default parameter on floor 21 stays empty, which shows the text went only to the
            // chosen parameter.
            Assert.Equal("", Value(ui, 21));
        }

        [Fact]
        public void OptionsAreKeptThroughTheModuleState()
        {
            UIApplication ui = Host.Open(Model);
            // These options come from the first run: centimetres, 1 decimal, and tags placed
            // without skipping floors that are already tagged.
            Run(ui, "Units=Centimeters;Decimals=1;Add floor tags in selected views=true;click=Update", "Skip floors already tagged in a view=false;click=Place tags", "close");
            var module = new ZentanorSeparatedToolModule();
            // The statics are cleared after export, so the second run can only get its options
            // through ImportState.
            ZentanorModuleStateEnvelope state = module.ExportState();
            ZalnetraSessionSettings.LastFloorLayersOptions = null;
            ZalnetraSessionSettings.LastFloorTagPlacementOptions = null;
            module.ImportState(state);

            ui = Host.Open(Model);
            // No option steps are given, so the centimetre text and the tag on floor 21 in view 1
            // come from the imported state. View 1 already tags floor 21 through tag 40, so that
            // tag only appears when skipping is off.
            Run(ui, "click=Update", "click=Place tags", "close");
            Assert.Equal("Reinforced concrete | C30/37 | 20.0 cm", Value(ui, 21));
            Assert.Contains("1:21:31", Tags(ui));
        }

        /// <summary>A schema 1 payload as the earlier release wrote it: material names, a factor on millimetres and a label.</summary>
        private static byte[] LegacyPayload(double factor, string label)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // Strings are written as an int32 byte count followed by UTF-8 bytes, not with
                // BinaryWriter's own length prefix.
                Action<string> text = value => { byte[] bytes = Encoding.UTF8.GetBytes(value); writer.Write(bytes.Length); writer.Write(bytes); };
                // The fields follow in a fixed order: schema byte, a flag, an int, four strings
                // (parameter name, two material fields, separator), a flag, two ints, the factor,
                // the label and two flags.
                writer.Write((byte)1);
                writer.Write(true);
                writer.Write(0);
                text("BRIVOTO_FLOOR LAYERS"); text("Description"); text("Comments"); text(" | ");
                writer.Write(true);
                writer.Write(1);
                writer.Write(1);
                writer.Write(factor);
                text(label);
                writer.Write(false);
                writer.Write(false);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The factor is not applied to the value: with an empty label and factor 2.5, 200 mm still
        /// shows as "200.0" in file units without a label. A "cm" label yields 20.0 cm, and an "ft"
        /// label yields 0.7 ft.
        /// </summary>
        [Theory]
        [InlineData(0.1, "cm", "Reinforced concrete | C30/37 | 20.0 cm")]
        [InlineData(0.0033, "ft", "Reinforced concrete | C30/37 | 0.7 ft")]
        [InlineData(2.5, "", "Reinforced concrete | C30/37 | 200.0")]
        public void LegacySettingsAreMigratedToALengthUnitOrFileUnits(double factor, string label, string expected)
        {
            // The envelope says schema version 1, which sends the payload down the migration path
            // before the run reads the options.
            new ZentanorSeparatedToolModule().ImportState(new ZentanorModuleStateEnvelope
            {
                ModuleId = "floor-layers-tags", SchemaVersion = 1, Scope = "process-session", ScopeKey = "", Payload = LegacyPayload(factor, label)
            });
            UIApplication ui = Host.Open(Model);
            Run(ui, "click=Update", "close");
            Assert.Equal(expected, Value(ui, 21));
        }
    }
}
