/*
 * Tests run the auto-join command over a JSON model of floors and walls whose geometry is written
 * as BOX(minX, minY, minZ, maxX, maxY, maxZ) and expanded into solid boxes when the model opens.
 * Each test scripts the options window (operation, scope, category lists, design-option handling)
 * and closes the results window. It then compares the summary text, the document's joins written
 * as cutting-cut pairs, its warnings or its undo history. The constructor clears the session
 * options and deletes the account's category selection file, so no choice from an earlier test
 * carries over.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitHost;
using Rocks.ArrayFamilyByPath;
using TestSupport;
using Xunit;

namespace AutoJoin.Tests
{
    public class AutoJoinTests
    {
        // Floors 10 (structural) and 11 (hidden in plan 1); walls 20 (structural, crossing 10), 21 (touching 10),
        // 22 (crossing 11, already joined with the wall cutting), 23 (far away, joined to 10 with a kept
        // "joined but do not intersect" warning), 24 (in secondary design option 90, crossing 11) and 25
        // (0.5 mm beside 10). 10 and 20 are selected.
        private const string Model = @"{
  ""Title"": ""Joins"", ""ActiveViewId"": 1, ""Selection"": [10, 20], ""Joins"": [[22, 11], [10, 23]],
  ""Warnings"": [ { ""Failure"": ""JoiningDisjoint"", ""Description"": ""Highlighted elements are joined but do not intersect."", ""FailingIds"": [10, 23] } ],
  ""Elements"": [
    { ""$type"": ""ViewPlan"", ""Id"": 1, ""Name"": ""Level 1"", ""HiddenIds"": [11] },
    { ""$type"": ""DesignOption"", ""Id"": 90, ""Name"": ""Option 2"" },
    { ""$type"": ""Element"", ""Id"": 10, ""Category"": ""OST_Floors"", ""Parameters"": [ { ""BuiltIn"": ""FLOOR_PARAM_IS_STRUCTURAL"", ""StorageType"": ""Integer"", ""Value"": 1 } ], BOX(0, 0, -1, 20, 20, 0) },
    { ""$type"": ""Element"", ""Id"": 11, ""Category"": ""OST_Floors"", BOX(40, 0, -1, 60, 20, 0) },
    { ""$type"": ""Element"", ""Id"": 20, ""Category"": ""OST_Walls"", ""Parameters"": [ { ""BuiltIn"": ""WALL_STRUCTURAL_SIGNIFICANT"", ""StorageType"": ""Integer"", ""Value"": 1 } ], BOX(0, 9.5, -1, 20, 10.5, 10) },
    { ""$type"": ""Element"", ""Id"": 21, ""Category"": ""OST_Walls"", BOX(20, 0, 0, 30, 1, 10) },
    { ""$type"": ""Element"", ""Id"": 22, ""Category"": ""OST_Walls"", BOX(40, 10, -1, 60, 11, 10) },
    { ""$type"": ""Element"", ""Id"": 23, ""Category"": ""OST_Walls"", BOX(100, 0, 0, 110, 1, 10) },
    { ""$type"": ""Element"", ""Id"": 24, ""Category"": ""OST_Walls"", ""DesignOptionId"": 90, BOX(50, 0, -1, 51, 20, 10) },
    { ""$type"": ""Element"", ""Id"": 25, ""Category"": ""OST_Walls"", BOX(0, 20.0016, -1, 20, 21, 10) }
  ] }";

        public AutoJoinTests()
        {
            ZalnetraSessionSettings.LastAutoJoinOptions = null;
            File.Delete(AutoJoinSelectionSettings.ForCurrentAccount().FilePath);
        }

        private static UIApplication Open(string model = Model)
            => Host.Open(System.Text.RegularExpressions.Regex.Replace(model, @"BOX\(([^)]*)\)", m =>
            {
                // The six numbers inside each BOX(...) become two corners: BOX(0, 0, -1, 20, 20,
                // 0) turns into a solid box from [0, 0, -1] to [20, 20, 0].
                string[] v = m.Groups[1].Value.Split(',');
                return "\"Geometry\": [ { \"$type\": \"Solid\", \"Box\": [[" + string.Join(",", v.Take(3)) + "], [" + string.Join(",", v.Skip(3)) + "]] } ]";
            }));

        private static Document Doc(UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>The joins as "cutting-cut", in id order of the pairs.</summary>
        private static string Joins(UIApplication ui)
            => string.Join(" ", JoinedPairs(Doc(ui)).OrderBy(p => Math.Min(p[0], p[1])).ThenBy(p => Math.Max(p[0], p[1])).Select(p => p[0] + "-" + p[1]));

        /// <summary>
        /// Visits every non-type element and keeps only joined ids larger than its own, so each
        /// join is listed once; Joins then sorts the pairs by their smaller and then larger id,
        /// which puts 22-11 after 10-21.
        /// </summary>
        private static List<long[]> JoinedPairs(Document doc)
        {
            var pairs = new List<long[]>();
            foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType())
                foreach (ElementId other in JoinGeometryUtils.GetJoinedElements(doc, element).Where(id => id.Value > element.Id.Value))
                {
                    Element second = doc.GetElement(other);
                    // IsCuttingElementInJoin decides the order, so the cutting element always
                    // comes first.
                    pairs.Add(JoinGeometryUtils.IsCuttingElementInJoin(doc, element, second) ? new[] { element.Id.Value, other.Value } : new[] { other.Value, element.Id.Value });
                }
            return pairs;
        }

        private static Result Run(UIApplication ui, out string message, params object[] steps)
        {
            Result result = Result.Failed;
            string text = "";
            // Returns the command's Result and message once the steps have answered its windows.
            Host.Run(() => { result = new AutoJoinCommand().Execute(new ExternalCommandData(ui), ref text, new ElementSet()); }, steps);
            message = text;
            return result;
        }

        /// <summary>Runs with the options window answered, then closes the summary; returns the summary's text.</summary>
        private static string Summary(UIApplication ui, params object[] options)
        {
            string message;
            // A final close is appended for the results window, which the option steps do not
            // reach.
            Assert.Equal(Result.Succeeded, Run(ui, out message, options.Concat(new object[] { "close" }).ToArray()));
            // Splits the last closed window's text after its "Auto Join Results | " header and
            // joins its lines with " / ", for example "Joins removed: 2 / Issues: 0".
            return Host.Closed.Last().Split(new[] { "Auto Join Results | " }, StringSplitOptions.None)[1].Replace("\n", " / ");
        }

        /// <summary>Unchecks every item of a list, checks the named ones, then runs the script.</summary>
        private static Action<Form> Choose(string list, string items, string script) => form =>
        {
            CheckedListBox box = (CheckedListBox)FormScript.Find(form, list);
            // Each item is checked only if its exact text is among the |-separated names, so every
            // unnamed item ends unchecked.
            for (int i = 0; i < box.Items.Count; i++) box.SetItemChecked(i, items.Split('|').Contains(box.Items[i].ToString()));
            // The script runs after the checks are set; an empty script only changes the checks.
            FormScript.Apply(form, script);
        };

        [Fact]
        public void JoinJoinsIntersectingPairsWithThePrimaryCuttingAndReports()
        {
            UIApplication ui = Open();
            // 20 crosses and 21 touches floor 10: joined; 25 (0.5 mm off) is joined within the 1 mm box
            // tolerance, its "do not intersect" warning then undoes it; 23 no longer meets 10: unjoined;
            // 22 already joined to 11 is switched so the floor cuts; 24 is in another design option.
            Assert.Equal("Joins added: 3 / Joins removed: 2 / Skipped (design options): 2 / Issues: 0", Summary(ui, "Scope=Entire model;click=Run"));
            Assert.Equal("10-20 10-21 11-22", Joins(ui));
            // No warning remains: 10 and 23 are unjoined, and the new join with 25 is undone.
            Assert.Empty(Doc(ui).GetWarnings());
            // All changes of the run form one named undo entry.
            Assert.Equal(new[] { "ZALNETRA - Auto Join" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void UnjoinRemovesTheJoinsBetweenThePrimaryAndSecondaryElements()
        {
            UIApplication ui = Open();
            // Unjoin removes both existing joins, 10-23 and 22-11, and adds none.
            Assert.Equal("Joins removed: 2 / Issues: 0", Summary(ui, "Operation=Unjoin elements;Scope=Entire model;click=Run"));
            Assert.Equal("", Joins(ui));
            Assert.Equal(new[] { "ZALNETRA - Auto Unjoin" }, Doc(ui).UndoHistory);
        }

        [Fact]
        public void CureUnjoinsThePairsOfJoinedButNotIntersectingWarnings()
        {
            UIApplication ui = Open();
            // Only the pair named in the kept warning, 10 and 23, is unjoined; 22-11 intersects,
            // so it stays as it was.
            Assert.Equal("Invalid joins removed: 1 / Issues: 0", Summary(ui, "Operation=Cure joined-but-not-intersecting warnings;click=Run"));
            Assert.Equal("22-11", Joins(ui));
            Assert.Empty(Doc(ui).GetWarnings());
        }

        [Fact]
        public void ChosenCategoriesAreKeptForTheAccountAndOfferedNextTime()
        {
            UIApplication ui = Open();
            // Only "Walls: structural" is checked among the secondaries, so of the walls only 20
            // is paired with the floors.
            Summary(ui, Choose("secondaryList", "Walls: structural", "Scope=Entire model;click=Run"));
            // 22 is not paired, so it stays as it was; 10-23 goes through the document's warnings.
            Assert.Equal("10-20 22-11", Joins(ui));
            string saved = File.ReadAllText(AutoJoinSelectionSettings.ForCurrentAccount().FilePath);
            // The account file records category -2000011 with filter 1 and never with filter 0.
            Assert.Contains("<Category id=\"-2000011\" filter=\"1\" />", saved);
            Assert.DoesNotContain("<Category id=\"-2000011\" filter=\"0\" />", saved);

            // A new session reads the account's selections.
            ZalnetraSessionSettings.LastAutoJoinOptions = null;
            string[] checkedItems = null;
            Run(Open(), out string message, (Action<Form>)(form =>
            {
                checkedItems = ((CheckedListBox)FormScript.Find(form, "secondaryList")).CheckedItems.Cast<object>().Select(i => i.ToString()).ToArray();
                form.Close();
            }));
            Assert.Equal(new[] { "Walls: structural" }, checkedItems);
        }

        [Theory]
        [InlineData("Active view", "10-20 10-21 22-11")]
        [InlineData("Current selection", "10-20 22-11")]
        [InlineData("Entire model", "10-20 10-21 11-22")]
        public void TheScopeDecidesWhichElementsArePaired(string scope, string joins)
        {
            // Active view leaves out floor 11, which plan 1 hides, so 22-11 keeps the wall
            // cutting; the selection holds only 10 and 20, so 21 stays unjoined; only the entire
            // model reaches 11 and switches 22 to be cut.
            UIApplication ui = Open();
            Summary(ui, "Scope=" + scope + ";click=Run");
            Assert.Equal(joins, Joins(ui));
        }

        [Fact]
        public void PairsAcrossDesignOptionsAreLeftOutOrRollTheRunBack()
        {
            UIApplication ui = Open();
            // With pairs across design options kept, the whole run fails: the joins stay as the
            // model had them, 10-23 and 22-11, and no undo entry is left.
            Assert.Equal(Result.Failed, Run(ui, out string message, "Leave out pairs across design options=false;Scope=Entire model;click=Run", "close"));
            Assert.Equal("Revit did not commit Auto Join. No join results were retained.", message);
            Assert.Equal("10-23 22-11", Joins(ui));
            Assert.Empty(Doc(ui).UndoHistory);
        }

        [Theory]
        [InlineData("20, 0, -0.5, 30, 1, 0.5", "Joins added: 1 / Joins removed: 0", "10-20")]
        [InlineData("20, 0, 0, 30, 1, 1", "Joins added: 1 / Joins removed: 0", "10-20")]
        [InlineData("20.0016, 0, 0, 30, 1, 1", "Joins added: 1 / Joins removed: 1", "")]
        [InlineData("20.0066, 0, 0, 30, 1, 1", "Joins added: 0 / Joins removed: 0", "")]
        public void PairsWhoseBoxesMeetWithinAMillimetreAreJoinedAndKeptWhenTheirSolidsMeet(string wall, string summary, string joins)
        {
            // Floor 10 spans x 0–20 and z -1–0. A wall overlapping in z (-0.5 to 0.5) or touching
            // at x 20, z 0 is joined and kept. At x 20.0016, a 0.0016 ft (≈0.49 mm) gap, the boxes
            // meet within the 1 mm tolerance, so it is joined and then removed. At 20.0066, ≈2 mm
            // away, it is never paired.
            UIApplication ui = Open(@"{ ""Elements"": [ { ""$type"": ""Element"", ""Id"": 10, ""Category"": ""OST_Floors"", BOX(0, 0, -1, 20, 20, 0) },
                { ""$type"": ""Element"", ""Id"": 20, ""Category"": ""OST_Walls"", BOX(" + wall + ") } ] }");
            Assert.Equal(summary + " / Issues: 0", Summary(ui, "Scope=Entire model;click=Run"));
            Assert.Equal(joins, Joins(ui));
        }

        [Fact]
        public void ThePrimaryCutsTheSecondaryEitherWayRound()
        {
            UIApplication ui = Open();
            // With walls as primary and floors as secondary, each wall cuts its floor, which turns
            // 10-20 and 10-21 round and leaves 22-11 as it was.
            Summary(ui, (Action<Form>)(form => { Choose("primaryList", "Walls", "")(form); Choose("secondaryList", "Floors", "Scope=Entire model;click=Run")(form); }));
            Assert.Equal("20-10 21-10 22-11", Joins(ui));
        }
    }
}
