/*
 * Tests the lighting dimension command, which chains fixtures in a row or column to the wall faces
 * on either side. Run executes LightingDimensionCommand through ExternalCommandData and returns
 * its Result. Chains sums up each dimension the command made as its type, its offset across its
 * own axis and its segment lengths, and leaves out the existing dimension 62. The run summary is
 * read from the text of the last window closed, settings from LightingProjectStore, and run
 * reports from the newest JSON file in Reports. The constructor opens an empty model and deletes
 * the tool's registry key under the current user. Unit tests cover fixture grouping, wall
 * exclusion and settings storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using TestSupport;
using Xunit;
using Zalnetra.QuasaLin.JalveLioNative.LightingDim;

namespace LightingDimensions.Tests
{
    public class LightingDimensionsTests
    {
        // Ceiling plan 1 (active) and floor plan 3 of Level 1; walls 41 (south), 43 (north), 44 (west), all of
        // type 30, and 46 (east, type 31) bound x 0..20, y 0..15 ft. Downlights 81-83 stand at x 3, 8, 13
        // on y 4 and 84-86 on y 11; they and the walls are selected. Linear types 60 and 61 (62 is a
        // dimension of type 61), angular 63.
        private static readonly string Model = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../stubs/models/LightingDimensions.json"));
        /// <summary>
        /// This is the exact selection text that tests replace when they need a different
        /// preselection.
        /// </summary>
        private const string Selected = "\"Selection\": [81, 82, 83, 84, 85, 86, 41, 43, 44, 46]";
        private static string Reports => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Northwind Studio", "ZENTANOR Lighting", "Reports");

        // The device defaults the tool mirrors into the registry would seed a model without settings.
        public LightingDimensionsTests() { Host.Open("{}"); Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZALNETRA\ZENTANOR\LightingDimensions", false); }

        private static UIApplication Open(string from = null, string to = null) => Host.Open(from == null ? Model : Model.Replace(from, to));
        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;
        private static string Uid(UIApplication ui, long id) => Doc(ui).GetElement(new ElementId(id)).UniqueId;

        private static Result Run(UIApplication ui, params object[] steps)
        {
            // The result starts as Failed, so a run that never sets it reports failure. The
            // command's message is thrown away.
            Result result = Result.Failed;
            Host.Run(() => { string message = ""; result = new LightingDimensionCommand().Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }, steps);
            return result;
        }

        /// <summary>The dimensions the tool made: type, where the line runs across its axis, and each segment in feet.</summary>
        private static List<string> Chains(UIApplication ui) => new FilteredElementCollector(Doc(ui)).OfClass(typeof(Dimension)).Cast<Dimension>().Where(d => d.Id.Value != 62).Select(d =>
        {
            // Across is the start point dotted with the line's left normal (-y, x). A row along +x
            // gives its y, and a column along +y gives minus its x. So the column at x 3.492 reads
            // -3.492.
            XYZ along = ((Line)d.Curve).Direction;
            double across = d.Curve.Evaluate(0, true).DotProduct(new XYZ(-along.Y, along.X, 0));
            // A dimension with one segment reports zero segments and carries its length in Value.
            IEnumerable<double> values = d.NumberOfSegments > 0 ? d.Segments.Select(s => s.Value.Value) : new[] { d.Value.Value };
            return d.GetTypeId() + " @" + Math.Round(across, 3) + ": " + string.Join(" ", values.Select(v => Math.Round(v, 3)));
        }).ToList();

        /// <summary>
        /// Each row runs from the west face at x 0 through fixtures 3, 8 and 13 to the east face at
        /// 20, giving 3 5 5 7. Each column runs from y 0 through 4 and 11 to 15, giving 4 7 4. An
        /// offset of 150 mm is 0.492 ft, hence 4.492 and -3.492.
        /// </summary>
        [Fact]
        public void EachRowAndColumnOfFixturesBecomesOneChainFromWallFaceToWallFaceAndTheSettingsAreKept()
        {
            UIApplication ui = Open();
            Assert.Equal(Result.Succeeded, Run(ui, "click=Create Dimensions", "close"));

            // Rows 150 mm above the fixtures, columns 150 mm to their right, as one line each.
            Assert.Equal(new[] { "60 @4.492: 3 5 5 7", "60 @11.492: 3 5 5 7", "60 @-3.492: 4 7 4", "60 @-8.492: 4 7 4", "60 @-13.492: 4 7 4" }, Chains(ui));
            Assert.Equal(new[] { "ZENTANOR | Lighting Dimensions and Settings" }, Doc(ui).UndoHistory);
            Assert.Contains("6 fixtures | 4 walls | 5 new | 0 relocated | 0 reused | 0 unsuccessful | Continuous-chain consolidation: 5 line(s); 17 separate piece(s) replaced.", Host.Closed.Last());
            JObject stored = LightingProjectStore.Read(Doc(ui), false);
            Assert.Equal(Uid(ui, 60), (string)stored["settings"]["dimension_type_uid"]);
            JObject report = JObject.Parse(File.ReadAllText(Directory.GetFiles(Reports).OrderBy(f => File.GetLastWriteTimeUtc(f)).Last()));
            Assert.Equal(5, (int)report["final_counts"]["created"]);
            Assert.Equal(17, (int)report["chain_merge"]["removed_count"]);
        }

        /// <summary>
        /// The pick includes dimension 62, but only fixtures 81 to 83 and walls 44 and 46 are
        /// counted. With no south or north wall picked, only the row gets a chain, and each
        /// fixture's vertical axis fails.
        /// </summary>
        [Fact]
        public void WithoutAPreselectionFixturesAndWallsArePickedAndAxesWithoutAWallAreReported()
        {
            UIApplication ui = Open(Selected, "\"Selection\": []");
            PickAnswers.Enqueue("e:81,82,83,44,46,62");
            Assert.Equal(Result.Succeeded, Run(ui, "click=Create Dimensions", "close"));

            Assert.Equal(new[] { "60 @4.492: 3 5 5 7" }, Chains(ui));
            Assert.Contains("3 fixtures | 2 walls | 1 new | 0 relocated | 0 reused | 3 unsuccessful", Host.Closed.Last());
            Assert.Contains("81 / vertical / No target outer face is aligned with this view axis", Host.Closed.Last());
        }

        /// <summary>
        /// Picking dimension 62 chooses its type 61. Type 31 (wall 46) is excluded by type and wall
        /// 44 on its own, and the offset is set to 300 mm (0.984 ft). Saving the settings is its
        /// own undo entry, before the run.
        /// </summary>
        [Fact]
        public void ATypePickedFromADimensionExclusionsAndTheOffsetAreSavedInTheProjectAndUsed()
        {
            UIApplication ui = Open();
            PickAnswers.Enqueue("e:62", "e:44");
            Run(ui, "click=Pick type", "click=Add wall types", "list=Exterior - Brick | Basic | ID 31;click=Add selected", "click=Pick walls",
                "Signed line offset (mm)=300;click=Save Settings", "show;click=Create Dimensions", "close");

            JObject settings = (JObject)LightingProjectStore.Read(Doc(ui), false)["settings"];
            Assert.Equal(Uid(ui, 61), (string)settings["dimension_type_uid"]);
            Assert.Equal(300.0, (double)settings["offset_mm"]);
            Assert.Equal(new[] { Uid(ui, 31) }, settings["excluded_wall_types"].Select(t => (string)t["uid"]));
            Assert.Equal(new[] { Uid(ui, 44) }, settings["excluded_walls"].Select(t => (string)t["uid"]));
            // With the west and east walls left out the rows join the fixtures alone.
            Assert.Equal(new[] { "61 @4.984: 5 5", "61 @11.984: 5 5", "61 @-3.984: 4 7 4", "61 @-8.984: 4 7 4", "61 @-13.984: 4 7 4" }, Chains(ui));
            Assert.Equal(new[] { "ZENTANOR | Lighting Project Settings", "ZENTANOR | Lighting Dimensions and Settings" }, Doc(ui).UndoHistory);
            Assert.Contains("Wall exclusions: 2 of 4 selected wall(s) skipped before nearest-face selection.", Host.Closed.Last());
        }

        /// <summary>
        /// A second run must find its own chains and keep the same dimension ids.
        /// </summary>
        [Fact]
        public void ASecondRunReusesTheChainsButAPinnedChainKeepsItsPiecesApart()
        {
            UIApplication ui = Open();
            Run(ui, "click=Create Dimensions", "close");
            List<ElementId> first = new FilteredElementCollector(Doc(ui)).OfClass(typeof(Dimension)).ToElementIds().ToList();
            Run(ui, "click=Create Dimensions", "close");
            Assert.Equal(first, new FilteredElementCollector(Doc(ui)).OfClass(typeof(Dimension)).ToElementIds());
            Assert.Contains("0 new | 0 relocated | 5 reused", Host.Closed.Last());

            // One chain is pinned before a third run. The row at 4.492 is then reported as pinned
            // and left apart. Each fixture keeps its piece to the nearest wall face: 3, then 8
            // (west is nearer than 12 to the east), then 7. The fixtures' own chain reads 5 5.
            Dimension row = (Dimension)Doc(ui).GetElement(first[1]);
            using (Transaction pin = new Transaction(Doc(ui), "Pin")) { pin.Start(); row.Pinned = true; pin.Commit(); }
            Run(ui, "click=Create Dimensions", "close");
            Assert.Contains("Continuous chain / horizontal, dimensions", Host.Closed.Last());
            Assert.Contains(": A dimension is pinned.", Host.Closed.Last());
            // The first row's pieces stay beside its chain: each fixture's to its nearest wall face, and the fixtures' own chain.
            Assert.Equal(new[] { "60 @4.492: 3 5 5 7", "60 @4.492: 3", "60 @4.492: 8", "60 @4.492: 7", "60 @4.492: 5 5" }, Chains(ui).Where(c => c.Contains("@4.492")));
        }

        /// <summary>
        /// The first case turns the active view into a section. The second leaves only fixtures,
        /// with no wall. The third makes every dimension type angular, since Replace changes every
        /// match. Each case must fail with its message in the single window shown and make no
        /// dimension.
        /// </summary>
        [Theory]
        [InlineData("\"$type\": \"ViewPlan\", \"Id\": 1,", "\"$type\": \"ViewSection\", \"Id\": 1,", "", "Activate a floor plan or reflected ceiling plan in a project.")]
        [InlineData(Selected, "\"Selection\": [81]", "e:81,82", "Select at least one Lighting Fixture and one Wall.")]
        [InlineData("\"Category\": \"OST_Dimensions\" }", "\"Category\": \"OST_Dimensions\", \"StyleType\": \"Angular\" }", "", "This project has no linear dimension types.")]
        public void TheCommandRefusesAViewOrSelectionItCannotDimension(string from, string to, string pick, string message)
        {
            UIApplication ui = Open(from, to);
            PickAnswers.Enqueue(pick);
            Assert.Equal(Result.Failed, Run(ui, "close"));
            Assert.Contains(message, Host.Closed.Single());
            Assert.Empty(Chains(ui));
        }

        /// <summary>
        /// The same centre reference serves both axes. With referenced false, its References list
        /// stays empty.
        /// </summary>
        private static LightingFixtureRecord Fixture(long id, double right, double up, bool referenced = true)
        {
            LightingCentreReference centre = new LightingCentreReference();
            if (referenced) centre.References.Add(new Reference(new Element()));
            return new LightingFixtureRecord { Id = id, RightCoordinate = right, UpCoordinate = up, Horizontal = centre, Vertical = centre };
        }

        /// <summary>
        /// The tolerance is measured from the first fixture of a group. 0 and 0.3 are within 0.5 of
        /// each other, 0.6 starts a new group that takes 0.9, and 5 is left alone, so it forms no
        /// group. The input is out of order, yet the groups come back ordered.
        /// </summary>
        [Fact]
        public void FixturesGroupWithinTheToleranceOfTheFirstInLineAndRunsBreakAtFixturesWithoutACentreOrOnTopOfAnother()
        {
            // Up coordinates 0, 0.3, 0.6, 0.9, 5 with 0.5 ft: the drift splits after two, a lone fixture makes no group.
            List<List<LightingFixtureRecord>> groups = LightingDimensionsCore.AlignedGroups(new[] { Fixture(5, 0, 5), Fixture(4, 4, 0.9), Fixture(3, 3, 0.6), Fixture(2, 2, 0.3), Fixture(1, 1, 0) }, false, 0.5);
            Assert.Equal(new[] { "1 2", "3 4" }, groups.Select(g => string.Join(" ", g.Select(f => f.Id))));

            // Along the row: 10 has no centre reference, 13 sits on 12 (under 1 mm), so runs are 11-12 and 14-15.
            List<List<LightingFixtureRecord>> runs = LightingDimensionsCore.ValidRuns(new[] { Fixture(10, 0, 0, false), Fixture(11, 1, 0), Fixture(12, 2, 0), Fixture(13, 2.002, 0), Fixture(14, 3, 0), Fixture(15, 4, 0) }, true);
            Assert.Equal(new[] { "11 12", "14 15" }, runs.Select(r => string.Join(" ", r.Select(f => f.Id))));
        }

        /// <summary>
        /// Exclusions are stored by UniqueId. In the third case, id 31 is a wall type, so only 44
        /// counts as an excluded wall. The fourth case gives wall 43 type 99, which resolves to no
        /// type, so 43 is excluded as unresolved.
        /// </summary>
        [Theory]
        [InlineData("", "", null, "41 43 44 46", "")]
        [InlineData("31", "", null, "41 43 44", "46 wall-type")]
        [InlineData("31", "44,31", null, "41 43", "44 individual-wall, 46 wall-type")]
        [InlineData("31", "", "\"TypeId\": 99, \"LevelId\": 2, \"Height\": 10,\n      \"Location\": { \"$type\": \"LocationCurve\", \"Curve\": { \"$type\": \"Line\", \"Points\": [[-0.25, 15.25, 0]", "41 44", "43 unresolved-wall-type, 46 wall-type")]
        public void WallsAreLeftOutByTheirTypeOrOneByOne(string types, string walls, string edit, string eligible, string excluded)
        {
            UIApplication ui = edit == null ? Open() : Open("\"TypeId\": 30, \"LevelId\": 2, \"Height\": 10,\n      \"Location\": { \"$type\": \"LocationCurve\", \"Curve\": { \"$type\": \"Line\", \"Points\": [[-0.25, 15.25, 0]", edit);
            Func<string, JArray> list = ids => new JArray(ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(i => new JObject(new JProperty("uid", Uid(ui, long.Parse(i))))));
            JObject settings = LightingSettings.Default();
            settings["excluded_wall_types"] = list(types);
            settings["excluded_walls"] = list(walls);

            LightingWallPartition partition = LightingWallExclusions.Partition(Doc(ui), new[] { 41L, 43, 44, 46 }.Select(i => (Wall)Doc(ui).GetElement(new ElementId(i))), settings);
            Assert.Equal(eligible, string.Join(" ", partition.Eligible.Select(w => w.Id)));
            Assert.Equal(excluded, string.Join(", ", partition.Excluded.Select(w => Doc(ui).GetElement(w.UniqueId).Id + " " + w.Reason)));
        }

        /// <summary>
        /// Save reports a change and Read returns the settings with a revision. Saving the same
        /// settings against that revision changes nothing. Saving a changed offset without a
        /// revision is refused as stale.
        /// </summary>
        [Fact]
        public void SettingsRoundTripOnProjectInformationAndAreRefusedWhenDamagedStaleOrBorrowed()
        {
            UIApplication ui = Open();
            JObject settings = LightingSettings.Default();
            settings["dimension_type_uid"] = Uid(ui, 60);
            LightingSaveResult saved = LightingProjectStore.Save(Doc(ui), settings, null);
            Assert.True(saved.Changed);
            JObject read = LightingProjectStore.Read(Doc(ui), true);
            Assert.True(LightingSettings.Same(settings, read["settings"]));
            Assert.False(LightingProjectStore.Save(Doc(ui), settings, (string)read["revision"]).Changed);

            settings["offset_mm"] = 200.0;
            Assert.Equal("Project settings changed after this window opened. Reopen the tool.", Assert.Throws<LightingSettingsException>(() => LightingProjectStore.Save(Doc(ui), settings, null)).Message);
            // Trailing text after the JSON, an unknown format version and a settings object
            // missing fields are each refused rather than replaced with defaults.
            Assert.Equal("Project settings are damaged. No defaults were written over them.", Assert.Throws<LightingSettingsException>(() => LightingSettings.Decode("{\"format_version\":1}{")).Message);
            Assert.Equal("This project uses an unsupported settings format.", Assert.Throws<LightingSettingsException>(() => LightingSettings.Decode("{\"format_version\":2}")).Message);
            Assert.Equal("Project settings are incomplete. Device defaults were not substituted.", Assert.Throws<LightingSettingsException>(() => LightingSettings.Normalize(new JObject(new JProperty("offset_mm", 1)), true)).Message);

            // In a workshared model whose Project Information another user has borrowed, nothing is written.
            ui = Open("\"Elements\": [", "\"IsWorkshared\": true, \"Elements\": [ { \"$type\": \"ProjectInfo\", \"Id\": 90, \"Name\": \"Project Information\", \"Category\": \"OST_ProjectInformation\", \"Worksharing\": { \"Owner\": \"Alice\" } },");
            settings["dimension_type_uid"] = Uid(ui, 60);
            Assert.Equal("Project Information is being edited by Alice. Ask them to Sync and Relinquish, then Reload Latest.", Assert.Throws<LightingSettingsException>(() => LightingProjectStore.Save(Doc(ui), settings, null)).Message);
            Assert.Empty(Doc(ui).UndoHistory);
        }
    }
}
