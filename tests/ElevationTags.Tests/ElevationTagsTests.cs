/*
 * Checks the elevation tag command in two ways: through its modeless window, and by calling its
 * scene collection and placement steps directly. The model is one elevation view. Open writes into
 * the model text the active view, the crop state, the display style, an optional split-offsets
 * entry and any extra elements. Scene builds the input handed to the placement engine. Placements
 * builds an engine result by hand, so that ElevationPlacement.Place can be checked without the
 * engine running. The static constructor prepares the working folder for the tool's settings
 * before any test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using RevitHost;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.JalveLioNative.ElevationTags;
using View = Autodesk.Revit.DB.View;

namespace ElevationTags.Tests
{
    public class ElevationTagsTests
    {
        // Elevation North (1:50, crop on): wall 30 (already tagged by 60, whose leader is bent), door 31, room 40;
        // wall, door and room tag types 50-52.
        private const string Model = @"{ ""Title"": ""Elevation tags sample"", ""ActiveViewId"": VIEW, ""Selection"": [60], ""Elements"": [
    { ""$type"": ""ViewSection"", ""Id"": 1, ""Name"": ""North"", ""ViewType"": ""Elevation"", ""Scale"": 50, ""Origin"": [0, -1, 0], ""RightDirection"": [1, 0, 0], ""UpDirection"": [0, 0, 1],
      ""CropBoxActive"": CROP, ""DisplayStyle"": ""STYLE"", SPLIT ""CropBox"": { ""Min"": [-2, -1, -25], ""Max"": [22, 12, 0.5] } },
    { ""$type"": ""ViewPlan"", ""Id"": 2, ""Name"": ""Level 1"" },
    { ""$type"": ""ViewSheet"", ""Id"": 3, ""Name"": ""A101"", ""ViewType"": ""DrawingSheet"" },
    { ""$type"": ""Viewport"", ""Id"": 4, ""OwnerViewId"": 3, ""SheetId"": 3, ""ViewId"": 1 },
    { ""$type"": ""WallType"", ""Id"": 20, ""Name"": ""Interior - 100"", ""Parameters"": [ { ""Name"": ""Type Mark"", ""StorageType"": ""String"", ""Value"": ""W1"" } ] },
    { ""$type"": ""FamilySymbol"", ""Id"": 21, ""Name"": ""900 x 2100"", ""Category"": ""OST_Doors"" },
    { ""$type"": ""Wall"", ""Id"": 30, ""TypeId"": 20, ""Category"": ""OST_Walls"", ""Location"": { ""$type"": ""LocationCurve"", ""Curve"": { ""$type"": ""Line"", ""Points"": [[0, 0, 0], [20, 0, 0]] } } },
    { ""$type"": ""FamilyInstance"", ""Id"": 31, ""TypeId"": 21, ""Category"": ""OST_Doors"", ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 0, 1] },
      ""Parameters"": [ { ""Name"": ""Mark"", ""StorageType"": ""String"", ""Value"": ""D1"" } ] },
    { ""$type"": ""Room"", ""Id"": 40, ""Category"": ""OST_Rooms"", ""Min"": [0, 0, 0], ""Max"": [20, 10, 9], ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [10, 5, 0] },
      ""Parameters"": [ { ""Name"": ""Name"", ""BuiltIn"": -1006921, ""StorageType"": ""String"", ""Value"": ""Hall"" }, { ""Name"": ""Number"", ""BuiltIn"": -1006922, ""StorageType"": ""String"", ""Value"": ""101"" },
        { ""Name"": ""Area"", ""BuiltIn"": -1006902, ""StorageType"": ""Double"", ""Value"": 200.0, ""Spec"": ""autodesk.spec.aec:area-2.0.0"" } ] },
    { ""$type"": ""FamilySymbol"", ""Id"": 50, ""Name"": ""Right"", ""FamilyName"": ""Wall Tag Interior LAD"", ""Category"": ""OST_WallTags"", ""Label"": ""Type Mark"" },
    { ""$type"": ""FamilySymbol"", ""Id"": 51, ""Name"": ""Standard"", ""FamilyName"": ""Door Tag LAD"", ""Category"": ""OST_DoorTags"", ""Label"": ""Mark"" },
    { ""$type"": ""RoomTagType"", ""Id"": 52, ""Name"": ""Room Name Number and Area"", ""FamilyName"": ""Tag_Room_Typical_LAD"", ""Category"": ""OST_RoomTags"",
      ""Parameters"": [ { ""Name"": ""Type Name"", ""BuiltIn"": -1002051, ""StorageType"": ""String"", ""Value"": ""Room Name Number and Area"" } ] },
    { ""$type"": ""IndependentTag"", ""Id"": 60, ""TypeId"": 50, ""Category"": ""OST_WallTags"", ""OwnerViewId"": 1, ""TaggedIds"": [30], ""TagHeadPosition"": [14, 0, 7],
      ""HasLeader"": true, ""LeaderEndCondition"": ""Free"", ""LeaderEnds"": { ""30"": [12, 0, 4] }, ""LeaderElbows"": { ""30"": [13, 0, 6] } }EXTRA
  ] }";

        static ElevationTagsTests()
        {
            // The tool keeps its state under a fixed "D:\02 CODEX\..." folder. Mono creates folders under that
            // name as written but opens files with the backslashes read as separators, so the one name is
            // linked to the other, in a working folder of the tests' own.
            string folder = Path.Combine(Host.Folder, "elevation");
            // Creates the folder with the name split into nested parts, the first of them
            // literally "D:".
            Directory.CreateDirectory(Path.Combine(folder, "D:", "02 CODEX", "01 PROJECTS", "02 ZENTANOR"));
            // Relative paths now resolve inside the tests' own folder. One test below changes this
            // and then restores it.
            Environment.CurrentDirectory = folder;
            // "ln -sfn" replaces any existing link, so a second run does not fail. WaitForExit
            // ensures the link exists before any test reads settings.
            Process.Start(new ProcessStartInfo("ln", "-sfn \"D:/02 CODEX/01 PROJECTS/02 ZENTANOR\" \"D:\\02 CODEX\\01 PROJECTS\\02 ZENTANOR\"") { UseShellExecute = false }).WaitForExit();
        }

        private static UIApplication Open(int view = 1, bool crop = true, string style = "HLR", string split = "", string extra = "")
            => Host.Open(Model.Replace("VIEW", view.ToString()).Replace("CROP", crop ? "true" : "false").Replace("STYLE", style).Replace("SPLIT", split).Replace("EXTRA", extra));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static View North(Document doc) => (View)doc.GetElement(new ElementId(1));
        private static T Get<T>(Document doc, int id) where T : Element => (T)doc.GetElement(new ElementId(id));

        /// <summary>Runs the command as a wrapper would; the window is modeless and Revit idles until it closes.</summary>
        private static List<string> Run(UIApplication ui, params object[] steps)
        {
            string message = null;
            // The command returns Succeeded even when a job fails, and the failure appears in the
            // text of the closed window.
            return Host.RunModeless(ui, () => Assert.Equal(Result.Succeeded, new ElevationTagCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet())), steps);
        }

        private static string Status(Form form) => ((Label)FormScript.Find(form, "status")).Text;

        [Fact]
        public void ReloadingTagTypesListsTheTypesAsTheyAreNow()
        {
            UIApplication ui = Open();
            var doors = new List<string>();
            Run(ui, (Action<Form>)(form =>
            {
                // Renames door tag type 51 in its own committed transaction while the window is
                // still open.
                using (Transaction t = new Transaction(Doc(ui), "load"))
                {
                    t.Start();
                    Get<FamilySymbol>(Doc(ui), 51).Name = "Boxed";
                    t.Commit();
                }
                FormScript.Apply(form, "click=Reload tag types;wait=Create Tags");
                // Reads the private typeBoxes field by reflection, so renaming that field breaks
                // this test.
                var boxes = (Dictionary<string, System.Windows.Forms.ComboBox>)form.GetType().GetField("typeBoxes", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
                doors.AddRange(boxes["door"].Items.Cast<object>().Select(o => o.ToString()));
                form.Close();
            }));
            // After the reload, the list shows only the new name, and the old entry is gone.
            Assert.Equal(new[] { "Door Tag LAD : Boxed" }, doors);
        }

        [Fact]
        public void StraighteningMakesTheSelectedTagsLeaderVertical()
        {
            UIApplication ui = Open();
            // Waits until the window reports Ready before straightening the selected tag 60.
            List<string> shown = Run(ui, "wait=Ready.;click=Straighten selected;wait=Straightened;close");

            // Host.Closed.Last() holds the text of the window that closed last.
            Assert.Contains("Straightened 1 tags. 0 left unchanged.", Host.Closed.Last());
            IndependentTag tag = Get<IndependentTag>(Doc(ui), 60);
            Reference wall = tag.GetTaggedReferences().Single();
            // The head moves from X 14 onto the leader end's X of 12, keeping Z at 7, so the
            // leader is vertical.
            Assert.Equal(12, tag.TagHeadPosition.X, 6);
            Assert.Equal(7, tag.TagHeadPosition.Z, 6);
            Assert.Equal(12, tag.GetLeaderEnd(wall).X, 6);
            Assert.Equal(4, tag.GetLeaderEnd(wall).Z, 6);
            // The bent elbow at X 13 moves to X 12 as well.
            Assert.Equal(12, tag.GetLeaderElbow(wall).X, 6);
            Assert.Equal(new[] { "ZENTANOR Straighten Selected Elevation Tags" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void CreatingTagsStopsAtThePinnedEngineWithNothingKept()
        {
            UIApplication ui = Open();
            // Counts every element, so any tag or helper left behind would show up as a
            // difference.
            int before = new FilteredElementCollector(Doc(ui)).Count();
            Run(ui, "wait=Ready.;click=Create Tags;wait=Create Tags;close");

            // Creation needs the local engine, and with it missing the run stops at that point.
            Assert.Contains("The local analysis engine is missing.", Host.Closed.Last());
            // Nothing is kept and no undo item is recorded.
            Assert.Equal(before, new FilteredElementCollector(Doc(ui)).Count());
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Fact]
        public void SettingsAreSavedForTheProjectAndReadBackOnOpening()
        {
            // The clearance is typed with a decimal comma, and the door check box is cleared. The
            // failed creation run still saves the settings.
            Run(Open(), "wait=Ready.;sampling=20;clearance=1,5;Doors=false;click=Create Tags;wait=Create Tags;close");
            var values = new string[3];
            Run(Open(), (Action<Form>)(form =>
            {
                values[0] = FormScript.Find(form, "sampling").Text;
                values[1] = FormScript.Find(form, "clearance").Text;
                values[2] = ((CheckBox)FormScript.Find(form, "Doors")).Checked.ToString();
                form.Close();
            }));
            // The comma value comes back normalised to 1.5.
            Assert.Equal(new[] { "20", "1.5", "False" }, values);
        }

        [Fact]
        public void SettingsAreKeptOnAWorkstationWithoutTheDFolder()
        {
            string before = Environment.CurrentDirectory;
            // A new working folder has no linked "D:" folder beneath it.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Host.Folder, "no-d-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Saves the settings with the D folder missing.
                Run(Open(), "wait=Ready.;sampling=20;click=Create Tags;wait=Create Tags;close");
                string sampling = null;
                // A second run in the same folder reads them back.
                Run(Open(), (Action<Form>)(form => { sampling = FormScript.Find(form, "sampling").Text; form.Close(); }));
                Assert.Equal("20", sampling);
            }
            finally { Environment.CurrentDirectory = before; }
        }

        // The rules the jobs rest on.

        [Theory]
        [InlineData(2, true, "HLR", "", "Open an elevation/section, or select one elevation viewport on its sheet.")]
        [InlineData(1, false, "HLR", "", "Enable Crop View first, so the analysis has a definite working area.")]
        [InlineData(1, true, "Wireframe", "", "Use Hidden Line or another opaque display style, not Wireframe.")]
        [InlineData(1, true, "HLR", @"""SplitOffsets"": [[0, 0, 0], [0, 0, 5]],", "Split crops are not supported in this build.")]
        [InlineData(3, true, "HLR", "", "North")]  // a sheet with its one viewport selected
        public void OnlyACroppedOpaqueElevationOrSectionCanBeTagged(int view, bool crop, string style, string split, string expected)
        {
            UIApplication ui = Open(view, crop, style, split);
            // View 3 is the sheet, so selecting its viewport 4 gives the North elevation.
            if (view == 3) ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(4) });
            string result;
            // ResolveView returns the view to tag, or throws InvalidOperationException with the
            // message the user sees.
            try { result = ElevationTagCommand.ResolveView(Doc(ui), ui.ActiveUIDocument).Name; }
            catch (InvalidOperationException exception) { result = exception.Message; }
            Assert.Equal(expected, result);
        }

        private static ElevationConfig Config(params string[] kinds)
        {
            var config = new ElevationConfig();
            var types = new Dictionary<string, int> { { "wall", 50 }, { "door", 51 }, { "room", 52 } };
            // Gives each requested kind its tag type id: 50 for wall, 51 for door and 52 for room.
            foreach (string kind in kinds) { config.Types[kind] = new ElementId(types[kind]); config.TypeUids[kind] = ""; }
            return config;
        }

        private static ElevationSceneState Scene(Document doc, ElevationConfig config, List<ElevationNote> notes = null)
            => ElevationScene.Collect(doc, North(doc), config, new ElevationProjection(North(doc)), null, notes ?? new List<ElevationNote>());

        [Fact]
        public void SceneTargetsUntaggedElementsAndRoomsAndMeasuresTheirTagsWithoutKeepingThem()
        {
            Document doc = Doc(Open());
            ElevationSceneState scene = Scene(doc, Config("wall", "door", "room"));

            // Wall 30 already has tag 60, so only the door and the room become targets.
            JArray targets = (JArray)scene.Scene["targets"];
            Assert.Equal(new[] { "31 door", "40 room" }, targets.Select(t => t["id"] + " " + t["kind"]));
            // The measured tag is 0.02 by 0.008 paper ft, and at a scale of 50 that gives 1.0 by
            // 0.4 model ft.
            Assert.Equal(1.0, (double)targets[0]["width"], 6);   // 0.02 paper ft at 1:50
            Assert.Equal(0.4, (double)targets[0]["height"], 6);
            // The wall counts as covered because tag 60 already tags it.
            Assert.Contains(30L, scene.Covered);                  // the wall's existing tag
            // Tag 60's label and its two leader segments, split at the bent elbow, are the
            // obstacles.
            Assert.Equal(3, scene.Scene["obstacles"].Count());    // that tag's label and its two leader segments
            // The bounds are the crop box's minimum and maximum X and Y.
            Assert.Equal(new[] { -2.0, -1.0, 22.0, 12.0 }, scene.Scene["bounds"].Select(v => (double)v));
            Assert.Equal(new long[] { 40 }, scene.Rooms.Keys);
            // Tags made only for measuring are removed again, so only tag 60 remains.
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Where(t => t.Id.Value != 60));
            // Collection leaves no undo item behind.
            Assert.Empty(doc.UndoHistory);
        }

        [Fact]
        public void ATagOnANestedChildCountsAsAnExistingTagOfItsTargetedParent()
        {
            // Door 31 holds a nested leaf 32, already tagged by 61.
            Document doc = Doc(Open(extra: @",
    { ""$type"": ""FamilyInstance"", ""Id"": 32, ""TypeId"": 21, ""Category"": ""OST_Doors"", ""SuperComponentId"": 31, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [5, 0, 1] } },
    { ""$type"": ""IndependentTag"", ""Id"": 61, ""TypeId"": 51, ""Category"": ""OST_DoorTags"", ""OwnerViewId"": 1, ""TaggedIds"": [32], ""TagHeadPosition"": [5, 0, 5] }"));
            // The door target is 31, the parent of the tagged leaf.
            JObject door = ((JArray)Scene(doc, Config("door")).Scene["targets"]).Cast<JObject>().Single(t => (long)t["id"] == 31);

            // Tag 61 on child 32 is counted against door 31.
            Assert.Equal(1, (int)door["existing_count"]);
        }

        [Fact]
        public void SceneRefusesLinkedModelsAndViewsWithNothingToTag()
        {
            Document linked = Doc(Open(extra: @",
    { ""$type"": ""RevitLinkInstance"", ""Id"": 70, ""Location"": { ""$type"": ""LocationPoint"", ""Point"": [1, 1, 1] } }"));
            // A visible link instance is enough for the refusal.
            Assert.Equal("A linked model is visible. This build is host-model only.", Assert.Throws<InvalidOperationException>(() => Scene(linked, Config("door"))).Message);
            Document doc = Doc(Open());
            // A configuration with no tag types leaves nothing to target.
            Assert.Equal("No supported taggable elements in this view.", Assert.Throws<InvalidOperationException>(() => Scene(doc, Config())).Message);
        }

        /// <summary>An engine result as the handler reads it: placements with head, anchor and the planned label box.</summary>
        private static JArray Placements(string json) => (JArray)JObject.Parse(@"{ ""version"": ""0.1.9"", ""placements"": [" + json + "] }")["placements"];

        [Fact]
        public void PlacementCreatesTheTagsTheEngineNamesWhereItPlannedThem()
        {
            Document doc = Doc(Open());
            ElevationConfig config = Config("wall", "door", "room");
            ElevationSceneState scene = Scene(doc, config);
            var notes = new List<ElevationNote>();
            // The three placements are door 31, room 40 and wall 30. The wall is already covered.
            ElevationPlacementResult result = ElevationPlacement.Place(doc, North(doc), config, new ElevationProjection(North(doc)), scene, Placements(@"
                { ""id"": 31, ""kind"": ""door"", ""head"": [5, 3], ""anchor"": [5, 1, -1], ""box"": [4.5, 2.8, 5.5, 3.2] },
                { ""id"": 40, ""kind"": ""room"", ""head"": [10, 5], ""anchor"": [10, 5, -6], ""box"": [9.5, 4.8, 10.5, 5.2], ""patch"": 2 },
                { ""id"": 30, ""kind"": ""wall"", ""head"": [3, 3], ""anchor"": [3, 0, -1], ""box"": [2.5, 2.8, 3.5, 3.2] }"), null, notes);

            // Only the door and the room get tags, and the wall is skipped.
            Assert.Equal(new[] { "31 door", "40 room" }, result.Created.Select(c => c["host_id"] + " " + c["kind"]));
            IndependentTag door = Get<IndependentTag>(doc, (int)(long)result.Created[0]["tag_id"]);
            // The tag reads the door's Mark value.
            Assert.Equal("D1", door.TagText);
            // The head from the engine, (5, 3), becomes X 5 and Z 3 in the view, with Y at -1.5.
            Assert.Equal(new[] { 5.0, -1.5, 3.0 }, new[] { door.TagHeadPosition.X, door.TagHeadPosition.Y, door.TagHeadPosition.Z });
            RoomTag room = Get<RoomTag>(doc, (int)(long)result.Created[1]["tag_id"]);
            Assert.Equal(40, room.TaggedLocalRoomId.Value);
            // The room tag's head falls inside room 40.
            Assert.True(room.Room.IsPointInRoom(room.TagHeadPosition));
            Assert.Empty(notes);   // the wall is already tagged: skipped
            // The whole placement is a single undo item.
            Assert.Equal(new[] { "ZENTANOR Elevation Tags" }, doc.UndoHistory);
        }

        [Fact]
        public void PlacementDropsTagsThatLeaveThePlanAndRefusesToTouchExistingTags()
        {
            Document doc = Doc(Open());
            ElevationConfig config = Config("door", "room");
            ElevationSceneState scene = Scene(doc, config);
            var notes = new List<ElevationNote>();
            // The door's box is 2 ft wide instead of the measured 1 ft. The room's head lies at Y
            // 7.1.
            ElevationPlacementResult result = ElevationPlacement.Place(doc, North(doc), config, new ElevationProjection(North(doc)), scene, Placements(@"
                { ""id"": 31, ""kind"": ""door"", ""head"": [5, 3], ""anchor"": [5, 1, -1], ""box"": [4.5, 2.8, 6.5, 3.2] },
                { ""id"": 40, ""kind"": ""room"", ""head"": [14, 7.1], ""anchor"": [14, 7, -6], ""box"": [13.5, 6.9, 14.5, 7.3] }"), null, notes);

            // Neither tag is kept.
            Assert.Empty(result.Created);
            // Each dropped tag is reported with its id and a reason, and the run goes on to the
            // next one.
            Assert.Equal(new[] { "31 Placement: Actual tag body differs from measured layout.", "40 Placement: No collision-free tag position remains." }, notes.Select(n => n.Id + " " + n.Reason));
            // With nothing created, no undo item is kept.
            Assert.Empty(doc.UndoHistory);
            // A placement that names an existing tag id makes the whole call throw, and none of
            // its new tags are kept.
            Assert.Equal("The engine attempted to change an existing tag. No new tags kept.", Assert.Throws<InvalidOperationException>(() => ElevationPlacement.Place(doc, North(doc), config,
                new ElevationProjection(North(doc)), scene, Placements(@"{ ""id"": 31, ""kind"": ""door"", ""existing_tag_id"": 60 }"), null, notes)).Message);
        }
    }
}
